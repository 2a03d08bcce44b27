// A plain stand-in for the game's code: only the payment set-up that src/Plugin.cs patches.
using System.Collections.Generic;

public class KolkataOsPlayer
{
}

public class SentinelCallState
{
}

public class ConversationScamSession
{
    public readonly Dictionary<string, int> MaxCompletions = new Dictionary<string, int>();

    public void SetMaxCompletions(string kind, int max, SentinelCallState state)
    {
        MaxCompletions[kind] = max;
    }
}

public class VictimCall
{
    private readonly SentinelCallState sentinelCallState = new SentinelCallState();
    public readonly ConversationScamSession Session = new ConversationScamSession();

    public void ServerConfigureCardScamRounds(KolkataOsPlayer computer)
    {
        Session.SetMaxCompletions("gift-card", 1, sentinelCallState);
        Session.SetMaxCompletions("credit-card", 1, sentinelCallState);
    }
}
