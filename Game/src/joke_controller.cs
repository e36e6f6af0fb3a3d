using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class joke_controller : MonoBehaviour
{
    // Referência ao material que você deseja alterar
    public Material cubeMaterial;

    // Tempo entre as trocas de imagem
    public float imageChangeTime;

    public Texture[] textures;

    void Start()
    {
        StartCoroutine(ChangeImage());
    }

    // Coroutine para trocar as imagens
    IEnumerator ChangeImage()
    {
        // Loops until stopped; with imageChangeTime zero, WaitForSeconds still waits for the next
        // frame.
        while (true) // Loop infinito
        {
            // Escolhe uma imagem aleatória do array
            int randomIndex = Random.Range(0, textures.Length);
            // Changing a shared material asset alters every renderer using it and, in the editor,
            // the asset itself.
            cubeMaterial.mainTexture = textures[randomIndex];

            // Exibe o nome da imagem no Console
            Debug.Log("Imagem alterada para: " + textures[randomIndex].name);

            // Espera o tempo definido antes de trocar novamente
            yield return new WaitForSeconds(imageChangeTime);
        }
    }
}
