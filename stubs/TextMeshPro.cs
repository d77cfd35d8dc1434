// Stand-in for TextMeshPro: the text component's properties the plug-in reads and sets.
using UnityEngine;

namespace TMPro;

public enum FontStyles { Normal = 0, Bold = 1 }

public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

/// <summary>
/// Properties only store values here; TextMeshPro also re-renders its text when they change.
/// </summary>
public class TMP_Text : MonoBehaviour
{
    public string text { get; set; } = "";
    public Color color { get; set; } = new(1, 1, 1, 1);
    public FontStyles fontStyle { get; set; }
    public bool richText { get; set; } = true;
    public bool enableAutoSizing { get; set; }
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public TextOverflowModes overflowMode { get; set; }
    public bool raycastTarget { get; set; } = true;
    public bool enableWordWrapping { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
}
