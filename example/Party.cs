// The game around the plug-in, for the start and the tests: a session of a host and clients where player i
// is peer i's own, each peer with its replica of every player, the local game's in-run stats panel, and the
// frames that drive them.
using System;
using System.Linq;
using BepInEx.Logging;
using BrigadePartyStats;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public sealed class Party : IDisposable
{
    // Cy lacks a stat, and his Luck is fractional.
    public static readonly (string Name, PlayerStat[] Stats)[] Sample =
    [
        ("Ada", [new(StatType.MAX_HEALTH, 120), new(StatType.DAMAGE, 14), new(StatType.MOVE_SPEED, 5.5f), new(StatType.LUCK, 12)]),
        ("Bo", [new(StatType.MAX_HEALTH, 100), new(StatType.DAMAGE, 10), new(StatType.MOVE_SPEED, 6), new(StatType.LUCK, 3)]),
        ("Cy", [new(StatType.MAX_HEALTH, 90), new(StatType.DAMAGE, 18), new(StatType.LUCK, 6.5f)]),
    ];

    readonly (string Name, PlayerStat[] Stats)[] players;
    readonly int local;
    readonly GameObject root, manager;
    public readonly NetworkManager[] Peers;
    /// <summary>Replicas[peer][player].</summary>
    public readonly GameplayPlayerIdentity[][] Replicas;
    /// <summary>Each other peer's own copy of the plug-in; the local game's is the loaded Plugin.</summary>
    internal readonly LuckSync?[] Plugins;
    public readonly StatPanelShower Shower;
    public readonly RectTransform Background, NextPrompt;

    public Party(int local, params (string Name, PlayerStat[] Stats)[] players)
    {
        this.players = players;
        this.local = local;
        Peers = [.. players.Select(_ => new NetworkManager())];
        foreach (var peer in Peers)
            if (peer == Peers[0]) peer.StartHost();
            else peer.StartClient();
        Replicas = [.. Peers.Select((_, peer) => players.Select((_, player) => Spawn(peer, player, 100 + (ulong)player)).ToArray())];
        manager = new GameObject("Players");
        manager.AddComponent<GameplayPlayerManager>().Identities = [.. Replicas[local]];
        Plugins = [.. players.Select((player, peer) => peer == local ? null : new LuckSync(new ManualLogSource($"{player.Name}'s plug-in")))];

        // The panel shows the local player's own values, in white at 0.9 alpha.
        root = new GameObject("Stats Panel");
        Background = Place(new GameObject("Background"), root, 0, 0, 420);
        Background.sizeDelta = new(420, 300);
        NextPrompt = Place(new GameObject("Next Prompt"), root, 180, -180, 120);
        root.AddComponent<StatPanelsNavigator>().nextPrompt = NextPrompt.gameObject;
        var panelObject = new GameObject("Player Stats");
        Place(panelObject, root, 0, 0, 420);
        var panel = panelObject.AddComponent<StatPanel_Player>();
        foreach (var (stat, row) in players[local].Stats.Select((stat, row) => (stat, row)))
        {
            var entry = new GameObject(stat.StatType.ToString()).AddComponent<PlayerStatEntry>();
            entry.stat = stat.StatType;
            entry.valueText = Place(new GameObject($"{stat.StatType} value"), panelObject, 200, -40 * row, 100).gameObject.AddComponent<TMP_Text>();
            entry.valueText.text = stat.ToString();
            entry.valueText.color = new(1, 1, 1, 0.9f);
            panel.entries.Add(entry);
        }
        Shower = root.AddComponent<StatPanelShower>();
        Shower.playerStatsPanel = panel;
    }

    /// <summary>Spawns a replica of a player on a peer. Luck is not shared by the game, so only the owner's
    /// replica has it.</summary>
    public GameplayPlayerIdentity Spawn(int peer, int player, ulong objectId)
    {
        var gameObject = new GameObject(players[player].Name);
        var networkObject = gameObject.AddComponent<NetworkObject>();
        networkObject.NetworkObjectId = objectId;
        networkObject.OwnerClientId = Peers[player].LocalClientId;
        var identity = gameObject.AddComponent<GameplayPlayerIdentity>();
        identity.displayName = players[player].Name;
        identity.stats = gameObject.AddComponent<GameplayPlayerStats>();
        identity.stats.characterStats = [.. players[player].Stats.Select(stat =>
            new PlayerStat(stat.StatType, stat.StatType == StatType.LUCK && peer != player ? 0 : stat.value))];
        networkObject.Spawn(Peers[peer]);
        return identity;
    }

    /// <summary>One frame: the other peers' plug-ins, then the local game's players, the frame's messages and
    /// the stats panel.</summary>
    public void Frame(float seconds = 0.5f)
    {
        Time.unscaledTime += seconds;
        for (int peer = 0; peer < Peers.Length; peer++) Plugins[peer]?.Update(Replicas[peer][peer]);
        foreach (var identity in Replicas[local]) identity.Update();
        NetworkManager.DeliverMessages();
        Shower.Update();
    }

    public void Dispose()
    {
        foreach (var peer in Peers) peer.Shutdown();
        root.SetActive(false);
        manager.SetActive(false);
    }

    static RectTransform Place(GameObject child, GameObject parent, float x, float y, float width)
    {
        var transform = (RectTransform)child.transform;
        transform.parent = parent.transform;
        transform.anchoredPosition = new(x, y);
        transform.sizeDelta = new(width, 40);
        return transform;
    }
}
