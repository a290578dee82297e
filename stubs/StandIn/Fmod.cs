// Host-only view of the FMOD stand-in's state, for the example and the tests.
namespace StandIn
{
    public static partial class Fmod
    {
        public static bool BankLoaded(string bank) => FMODUnity.RuntimeManager.LoadedBanks.Contains(bank);
    }
}
