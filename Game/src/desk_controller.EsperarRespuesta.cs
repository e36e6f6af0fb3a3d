/*
 * Coroutine shows prefabJoke at a fixed position, turned 90 degrees about Z, for imageChangeTime
 * seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.SceneManagement;
using TMPro;

public partial class desk_controller : MonoBehaviour
{
    public Texture[] textures;

    IEnumerator EsperarRespuesta()
	{
		GameObject instancia = Instantiate(prefabJoke, new Vector3(-2, 2, -4), Quaternion.Euler(0, 0, 90));

		yield return new WaitForSeconds(imageChangeTime);

		// Destroys only this spawned copy, never the prefab asset.
		Destroy(instancia);
	}
}
