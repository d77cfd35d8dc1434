/*
 * Drives the plug-in through a simulated party: each test advances frames, sometimes by a given
 * number of seconds, then reads the stat panel's teammate columns or asks a peer's LuckSync for a
 * luck value. Peers, Plugins and Replicas are indexed by peer, and Replicas then by player, so
 * Replicas[2][0] is peer 2's copy of player 0. The panel under test reads peer 1's replicas.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BrigadePartyStats;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Harmony's patches are process-wide, so the plug-in is loaded once, and the tests share its state in turn.
public class PluginTests
{
    /// <summary>
    /// The forged messages below reuse these names: a report goes to the host as an object id and a
    /// luck value, and a relay goes to a client as two ids and a luck value.
    /// </summary>
    const string ReportMessage = "belbevel.BrigadePartyStats.Luck.Report.1", RelayMessage = "belbevel.BrigadePartyStats.Luck.Relay.1";

    /// <summary>
    /// Runs once as the test assembly loads, so the patches are in place before any test.
    /// </summary>
    [ModuleInitializer]
    internal static void Load() => new Plugin().Load();

    static Party Open()
    {
        var party = new Party(1, Party.Sample);
        party.Shower.statsAreBeingShown = true;
        return party;
    }

    /// <summary>
    /// Sorting by x, then by descending y, reads the texts column by column from the top, since UI
    /// y grows upward.
    /// </summary>
    static TMP_Text[] Columns() => [.. UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(text => text.gameObject.name.StartsWith("Party"))
        .OrderBy(text => text.rectTransform.anchoredPosition.x).ThenByDescending(text => text.rectTransform.anchoredPosition.y)];

    static string Shown() => string.Join(" ", Columns().Select(text => text.text));

    /// <summary>A frame in which one peer's plug-in has not started yet.</summary>
    static LuckSync? FrameWithout(Party party, int peer)
    {
        var plugin = party.Plugins[peer];
        party.Plugins[peer] = null;
        party.Frame();
        return party.Plugins[peer] = plugin;
    }

    static int? Luck(LuckSync? sync, GameplayPlayerIdentity player) => sync!.TryGetLuck(player, out int luck) ? luck : null;

    [Fact]
    public void OpeningThePanelAddsAColumnPerTeammateAndClosingRestoresIt()
    {
        using var party = Open();
        party.Frame();
        // Each teammate column reads a name, then four stat values; the dash fills one value slot.
        Assert.Equal("Bo Ada 120 14 5.5 12 Cy 90 18 — 6", Shown());
        Assert.Equal(new Color(1, 1, 1, 0.9f), Columns()[0].color);
        Assert.All(Columns()[1..], text => Assert.Equal(new Color(0.66f, 0.66f, 0.66f, 0.9f), text.color));
        // Each column adds 128 to the base background width of 420 and to the prompt position of
        // 180, so two teammates give 676 and 436.
        Assert.Equal(420 + 2 * 128, party.Background.sizeDelta.x);
        Assert.Equal(180 + 2 * 128, party.NextPrompt.anchoredPosition.x);

        party.Shower.statsAreBeingShown = false;
        party.Frame();
        Assert.Empty(Columns());
        Assert.Equal(420, party.Background.sizeDelta.x);
        Assert.Equal(180, party.NextPrompt.anchoredPosition.x);
    }

    [Fact]
    public void EachPlayersLuckReachesTheWholePartyThroughTheHost()
    {
        using var party = Open();
        party.Frame();
        // One frame carries luck both ways through the host: the host learns peer 2's, and peer 2
        // learns the host's and peer 1's.
        Assert.Equal(6, Luck(party.Plugins[0], party.Replicas[0][2]));
        Assert.Equal(12, Luck(party.Plugins[2], party.Replicas[2][0]));
        Assert.Equal(3, Luck(party.Plugins[2], party.Replicas[2][1]));
        Assert.Equal(["12", "6"], Columns().Where(text => text.rectTransform.anchoredPosition.y == -120).Select(text => text.text));
    }

    [Fact]
    public void ThePanelRefreshesAtMostEvery035Seconds()
    {
        using var party = Open();
        party.Frame();
        party.Replicas[1][0].stats!.characterStats![1].value = 15;
        // 0.2 s after the last refresh is under 0.35 s, so 14 stays; the second 0.2 s reaches 0.4
        // s and the text updates.
        party.Frame(0.2f);
        Assert.Contains(" 14 ", Shown());
        party.Frame(0.2f);
        Assert.Contains(" 15 ", Shown());
    }

    [Fact]
    public void NoColumnsWithoutTheLocalPlayerAndATeammate()
    {
        using (var alone = new Party(0, Party.Sample[1]))
        {
            alone.Shower.statsAreBeingShown = true;
            alone.Frame();
            Assert.Empty(Columns());
        }
        using var party = Open();
        party.Frame();
        party.Replicas[1][1].NetworkObject.Despawn();
        party.Frame();
        Assert.Empty(Columns());
        Assert.Equal(420, party.Background.sizeDelta.x);
    }

    [Fact]
    public void DisablingOrDestroyingThePanelHidesTheColumns()
    {
        using var party = Open();
        party.Frame();
        // The patched OnDisable hides the columns at once; the next frame with the panel shown
        // draws them again.
        party.Shower.OnDisable();
        Assert.Empty(Columns());
        Assert.Equal(420, party.Background.sizeDelta.x);
        party.Frame();
        Assert.NotEmpty(Columns());
        party.Shower.OnDestroy();
        Assert.Empty(Columns());
    }

    [Fact]
    public void AFailingPanelTurnsTheColumnsOffWithOneWarningUntilAnotherShowerTakesOver()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        using var party = Open();
        // Renaming the background makes each update fail, yet only one warning is logged.
        party.Background.gameObject.name = "Moved";
        party.Frame();
        party.Frame();
        Assert.Empty(Columns());
        Assert.Single(Regex.Matches(log.ToString(), "Party stat panel could not be updated"));

        party.Background.gameObject.name = "Background";
        // A new shower on the same panel, with the name restored, shows the columns again on its
        // first Update.
        var shower = party.Shower.gameObject.AddComponent<StatPanelShower>();
        shower.playerStatsPanel = party.Shower.playerStatsPanel;
        shower.statsAreBeingShown = true;
        shower.Update();
        Assert.NotEmpty(Columns());
    }

    [Fact]
    public void AClientResendsItsLuckEvery5SecondsUntilTheHostEchoesIt()
    {
        using var party = Open();
        // The host's plug-in misses this frame, so the client's first report is lost and only a
        // resend can deliver it.
        var host = FrameWithout(party, 0);
        // At 4 s nothing has been resent yet; 1.5 s more passes the 5 s mark.
        party.Frame(4);
        Assert.Null(Luck(host, party.Replicas[0][2]));
        party.Frame(1.5f);
        Assert.Equal(6, Luck(host, party.Replicas[0][2]));

        // The host's plug-in restarts and forgets; an echoed, unchanged value is not sent again.
        host!.OnDespawn(party.Replicas[0][0]);
        party.Frame(6);
        Assert.Null(Luck(host, party.Replicas[0][2]));

        // A changed value that the host missed is resent too.
        host.OnDespawn(party.Replicas[0][0]);
        party.Replicas[2][2].stats!.characterStats![^1].value = 7;
        // The host misses this frame again, so 7 can arrive only through a resend.
        FrameWithout(party, 0);
        party.Frame(6);
        Assert.Equal(7, Luck(host, party.Replicas[0][2]));
    }

    [Fact]
    public void AClientThatJoinsLaterGetsEveryKnownLuck()
    {
        using var party = Open();
        var cy = FrameWithout(party, 2);
        party.Frame();
        Assert.Equal(12, Luck(cy, party.Replicas[2][0]));
        Assert.Equal(3, Luck(cy, party.Replicas[2][1]));
    }

    [Fact]
    public void OnlyTheLiveSpawnsFiniteLuckIsKept()
    {
        using var party = Open();
        party.Replicas[0][0].stats!.characterStats![^1].value = float.NaN;
        party.Frame();
        Assert.Null(Luck(party.Plugins[2], party.Replicas[2][0]));

        var host = party.Plugins[0];
        // A replica newly spawned on the host has no luck yet, and a despawn drops the value the
        // host held.
        Assert.Null(Luck(host, party.Spawn(0, 2, 202)));
        host!.OnDespawn(party.Replicas[0][2]);
        Assert.Null(Luck(host, party.Replicas[0][2]));
    }

    [Fact]
    public void ForgedOrMalformedMessagesAreRefused()
    {
        using var party = Open();
        party.Frame();
        var (host, cy) = (party.Peers[0], party.Peers[2]);
        // An extra trailing byte, a client's report under another object id, the host reporting to
        // itself, and a relay from a client rather than the host; none of them changes the values
        // checked below.
        Send(cy, 0, ReportMessage, BitConverter.GetBytes(102UL), BitConverter.GetBytes(99), [0]);
        Send(cy, 0, ReportMessage, BitConverter.GetBytes(101UL), BitConverter.GetBytes(99));
        Send(host, 0, ReportMessage, BitConverter.GetBytes(100UL), BitConverter.GetBytes(99));
        Send(party.Peers[1], cy.LocalClientId, RelayMessage, BitConverter.GetBytes(0UL), BitConverter.GetBytes(100UL), BitConverter.GetBytes(99));
        Assert.Equal(6, Luck(party.Plugins[0], party.Replicas[0][2]));
        Assert.Equal(12, Luck(party.Plugins[0], party.Replicas[0][0]));
        Assert.Equal(12, Luck(party.Plugins[2], party.Replicas[2][0]));
    }

    static void Send(NetworkManager from, ulong to, string message, params byte[][] parts)
    {
        // Parts are written byte by byte in order, and delivery finishes before Send returns.
        var writer = new FastBufferWriter(32, Allocator.Temp);
        foreach (byte value in parts.SelectMany(part => part)) writer.WriteByteSafe(value);
        from.CustomMessagingManager.SendNamedMessage(message, to, writer);
        NetworkManager.DeliverMessages();
    }
}
