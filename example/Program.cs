// Plays the host's part that BepInEx and Unity play in the game: it creates the plug-in, sends it
// Awake and OnDestroy, and has the game run its payment set-up after each.
using System;
using System.Reflection;

// The game's code is loaded before any plug-in.
var call = new VictimCall();
var plugin = new RepeatPayments.Plugin();
Send(plugin, "Awake");
ConfigureAndPrint(call);
Send(plugin, "OnDestroy");
ConfigureAndPrint(call);

static void Send(object plugin, string message) =>
    plugin.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);

static void ConfigureAndPrint(VictimCall call)
{
    call.ServerConfigureCardScamRounds(new KolkataOsPlayer());
    foreach (var limit in call.Session.MaxCompletions) Console.WriteLine(limit.Key + ": " + limit.Value + " per customer");
}
