using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each order is a spawned box whose emoji and name come from one random pick, so the shown emoji
/// and stored name match.
/// </summary>
public class OrderManager : MonoBehaviour
{
    [Header("Prefabs")]
    public GameObject boxPrefab;

    [Header("Spawn Settings")]
    public Transform boxContainer;
    public float orderSpawnTime;

    [Header("Emoji Settings")]
    public List<string> validEmojiNames;

    /// <summary>
    /// Static, so the score outlives scene loads until ResetScore or SetScore is called.
    /// </summary>
    public static int score;

    

    public void GenerateOrder() // Método para gerar um pedido
    {
        // Spawns at the container's position without parenting the box to it.
        GameObject box = Instantiate(boxPrefab, boxContainer.position, Quaternion.identity); // Instancia o prefab da caixa
        // Searches children as well, so the EmojiSetter may sit on a nested UI object of the
        // prefab.
        EmojiSetter emojiSetter = box.GetComponentInChildren<EmojiSetter>(); // Obtém o componente EmojiSetter do prefab da caixa

        // Gera um emoji aleatório
        var randomEmoji = EmojiDictionary.GetRandomEmojiAndName();

        // Define o emoji na caixa
        emojiSetter.SetEmoji(randomEmoji.emoji);
        OrderActions orderActions = box.GetComponent<OrderActions>();
        orderActions.SetName(randomEmoji.name);
    }


    // Getter for score
    public static int GetScore()
    {
        return score;
    }

    // Setter for score
    public static void SetScore(int score)
    {
        OrderManager.score = score;
    }

    // Method to reset the score
    public static void ResetScore()
    {
        score = 0;
    }
}
