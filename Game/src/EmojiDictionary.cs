using System.Collections.Generic;
using UnityEngine;

public class EmojiDictionary : MonoBehaviour
{
    // Dicionário para associar nomes aos emojis
    private static Dictionary<string, string> emojiDictionary = new Dictionary<string, string>()
    {
        { "Laughing", "😄" },
        { "Frowning", "🙁" },
        { "Unamused", "😒" },
        { "Toilet", "🚽" },
        { "Idiot", "🤪" },
        { "Wink", "😉" },
        { "Sick", "🤢" },
        { "Whatever", "😃" },
        { "virgem", "😒" },
        { "Neutral", "😐" },
        { "InMyPankicks", "😟" },
        { "",    "🤡" }
    };

    // Método para obter um emoji com base no nome
    public static string GetEmojiByName(string name)
    {
        // Unknown names fall back to "❓" instead of throwing, so callers never get null for a name
        // that is not null.
        return emojiDictionary.TryGetValue(name, out string emoji) ? emoji : "❓"; // Retorna emoji padrão se não encontrado
    }

    /// <summary>
    /// Concatenates in argument order; an empty argument list returns an empty string.
    /// </summary>
    public static string GetEmojiCombination(params string[] emojiNames)
    {
        string combination = "";
        foreach (var emojiName in emojiNames)
        {
            combination += GetEmojiByName(emojiName);
        }
        return combination;
    }
    
    /// <summary>
    /// Every key, the empty one included, is equally likely, so an order can carry the 🤡 entry with
    /// an empty name.
    /// </summary>
    public static (string emoji, string name) GetRandomEmojiAndName()
{
    // Geração de um número aleatório dentro do tamanho do array de chaves
    int randomIndex = Random.Range(0, emojiDictionary.Count);
    // Keys are copied into an array on each call; Random.Range with ints excludes the upper bound,
    // so the index stays within 0..Count-1.
    string[] keys = new List<string>(emojiDictionary.Keys).ToArray();
    string randomName = keys[randomIndex];
    return (emojiDictionary[randomName], randomName);
}
}
