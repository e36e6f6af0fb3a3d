using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.SceneManagement;
using TMPro;

public class joke_controller : MonoBehaviour
{
    public Material cubeMaterial;
    public float imageChangeTime;
    public Texture[] textures;

    IEnumerator EsperarRespuesta()
	{
		// Only waits imageChangeTime seconds; cubeMaterial and textures are not touched.
		yield return new WaitForSeconds(imageChangeTime);
	}
}
