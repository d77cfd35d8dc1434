// Stand-in for the game's own types, as its interop assembly names them (global namespace). The game's
// logic is not rebuilt: the patched methods are empty, and NoInlining keeps Harmony's patches running.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum StatType { MAX_HEALTH, DAMAGE, MOVE_SPEED, LUCK }

public sealed class PlayerStat(StatType type, float value)
{
    public StatType StatType { get; } = type;
    public float value = value;
    public float GetValue() => value;
    public override string ToString() => value.ToString(CultureInfo.InvariantCulture);
}

public sealed class GameplayPlayerStats : MonoBehaviour
{
    public List<PlayerStat> characterStats;
    public IEnumerable<PlayerStat> GetPlayerStats() => characterStats ?? [];
}

public sealed class GameplayPlayerIdentity : NetworkBehaviour
{
    public GameplayPlayerStats stats;
    public string displayName = "";
    public string GetDisplayName() => displayName;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnNetworkDespawn() { }
}

public sealed class GameplayPlayerManager : MonoBehaviour
{
    public List<GameplayPlayerIdentity> Identities;
}

public sealed class StatPanelShower : MonoBehaviour
{
    public StatPanel_Player playerStatsPanel;
    public bool statsAreBeingShown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }
}

public sealed class StatPanel_Player : MonoBehaviour
{
    public List<PlayerStatEntry> entries = [];
}

public sealed class PlayerStatEntry : MonoBehaviour
{
    public StatType stat;
    public TMP_Text valueText;
    public StatType GetStat() => stat;
}

public sealed class StatPanelsNavigator : MonoBehaviour
{
    public GameObject nextPrompt;
}
