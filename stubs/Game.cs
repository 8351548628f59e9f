// Stand-in for the game's own types: the fields of the round and the terminal that the plug-in reads.
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel[] levels;
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords;
}

public class TerminalKeyword
{
    public CompatibleNoun[] compatibleNouns;
}

public class CompatibleNoun
{
    public TerminalNode result;
}

public class TerminalNode
{
    public int itemCost;
    public int buyRerouteToMoon;
    public CompatibleNoun[] terminalOptions;
}

public class SelectableLevel
{
    public string PlanetName;
}
