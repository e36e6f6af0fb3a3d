/*
 * Coroutine that only waits imageChangeTime seconds, with no work before or after the pause.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.SceneManagement;
using TMPro;

public partial class joke_controller : MonoBehaviour
{
    IEnumerator EsperarRespuesta()
	{
		yield return new WaitForSeconds(imageChangeTime);
	}
}
