using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class desk_controller : MonoBehaviour
{
    // Referência ao prefab da piada que você deseja instanciar
    public GameObject prefabJoke;

    public GameObject mainJoke;

    public float imageChangeTime;

    public Sprite[] sprites;

    void Start()
    {
        StartCoroutine(ChangeImage(mainJoke));
        StartCoroutine(EsperarRespuesta());
    }

    /// <summary>
    /// The parameter is unused; the sprite always changes on mainJoke, never on the passed object.
    /// </summary>
    IEnumerator ChangeImage(GameObject instancia)
    {
        SpriteRenderer spriteRenderer = mainJoke.GetComponent<SpriteRenderer>();

        // Runs until the coroutine is stopped or its object disabled, changing the sprite every
        // imageChangeTime seconds.
        while (true)
        {
            // Escolhe uma imagem aleatória do array
            int randomIndex = Random.Range(0, sprites.Length);
            spriteRenderer.sprite = sprites[randomIndex];

            Debug.Log("Imagem alterada para: " + sprites[randomIndex].name);

            // Espera pelo tempo definido
            yield return new WaitForSeconds(imageChangeTime);
        }
    }
}
