// The start: plays the mod loader and the game around the plug-in for one short run, on the stand-ins.
using System;
using System.Linq;
using BrigadePartyStats;
using TMPro;

// As the mod loader.
new Plugin().Load();

// As the game: Ada hosts, the local game is Bo's and Cy is the other client.
using var party = new Party(1, Party.Sample);
Frame("Panel closed");
party.Shower.statsAreBeingShown = true;
Frame("Panel opened: teammates' values, and their Luck relayed through the host (Cy's 6.5 rounds to 6)");
party.Replicas[2][2].stats!.characterStats![^1].value = 9.5f;
Frame("Cy's Luck changes to 9.5 on his own peer and arrives as 10");
party.Replicas[1][2].NetworkObject.Despawn();
Frame("Cy despawns");
party.Shower.statsAreBeingShown = false;
Frame("Panel closed again");

void Frame(string title)
{
    party.Frame();
    Console.WriteLine($"\n== t = {UnityEngine.Time.unscaledTime:0.0} s: {title}");
    foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>()
        .OrderByDescending(text => text.rectTransform.anchoredPosition.y).ThenBy(text => text.rectTransform.anchoredPosition.x))
    {
        var position = text.rectTransform.anchoredPosition;
        Console.WriteLine($"  {text.gameObject.name,-18} ({position.x,4}, {position.y,4})  brightness {text.color.r:0.00}  {text.text}");
    }
    Console.WriteLine($"  Background width {party.Background.sizeDelta.x}; next prompt at x {party.NextPrompt.anchoredPosition.x}");
}
