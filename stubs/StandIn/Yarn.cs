// Host-only hooks of the Yarn stand-in: make a YarnProject from Yarn source text and give a runner its presenters,
// as the Yarn importer and the inspector would. The game's code never calls them.
using System.Linq;
using Yarn.Unity;

namespace StandIn
{
    public static partial class Yarn
    {
        /// <summary>Compiles Yarn source (nodes with title:/tags: headers, ---, ===); throws FormatException on what the subset can't read.</summary>
        public static YarnProject Project(string source, string name = "YarnProject") => YarnCompiler.Compile(source, name);

        /// <summary>Sets the runner's serialized presenter list, in order.</summary>
        public static DialogueRunner Presenters(DialogueRunner runner, params DialoguePresenterBase[] presenters) =>
            Engine.Set(runner, "dialoguePresenters", presenters.ToList());

        /// <summary>Sets the runner's serialized variable storage (e.g. a StoreVariables component).</summary>
        public static DialogueRunner Storage(DialogueRunner runner, VariableStorageBehaviour storage) =>
            Engine.Set(runner, "variableStorage", storage);
    }
}
