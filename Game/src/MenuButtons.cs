using UnityEngine;
using UnityEngine.SceneManagement;


public partial class MenuButtons : MonoBehaviour
{
    public Camera mainCamera;
    public float zoomDuration = 1.5f; // Duration of the zoom effect in seconds
    public float zoomFactor = 2f; // How much to zoom in

    /// <summary>
    /// Starts the zoom coroutine, which must live on this component; loading is left to that
    /// coroutine.
    /// </summary>
    public void OnClickStartGame()
    {
        // Inicia a coroutine de zoom
        StartCoroutine(ZoomAndLoadFirstLevel());
    }
    public void PlayGame()
    {
        // Scene names must match entries in the build settings exactly, or LoadScene fails.
        SceneManager.LoadScene("SampleScene");
    }

    public void GoToMenu()
    {
        SceneManager.LoadScene("start_scene");
    }

    public void GoToCredits()
    {
        SceneManager.LoadScene("Credits");
    }
}
