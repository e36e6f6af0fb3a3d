using UnityEngine;
using TMPro;

/// <summary>
/// Needs emojiText assigned in the Inspector, or SetEmoji throws.
/// </summary>
public class EmojiSetter : MonoBehaviour
{
    public TextMeshProUGUI emojiText; // Arraste o TextMeshProUGUI para este campo no Inspector

    public void SetEmoji(string emoji)
    {
        emojiText.text = emoji; // Adiciona o emoji ao Text da UI
    }
}
