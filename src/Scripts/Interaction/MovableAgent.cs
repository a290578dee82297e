/// <summary>
/// An agent that Yarn commands can move, under the name Yarn uses for it.
/// </summary>
[System.Serializable]
public class MovableAgent
{
    public string yarnTag;
    public AgentController agent;
}
