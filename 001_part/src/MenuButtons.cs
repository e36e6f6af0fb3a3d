using UnityEngine;
using UnityEngine.SceneManagement;


public class MenuButtons : MonoBehaviour
{
public void PlayGame()
{
    // Scene names must match scenes added to the build settings, or loading fails at runtime.
    SceneManager.LoadScene("SampleScene");
}
public void GoToMenu()
{
    SceneManager.LoadScene("Menu");
}
public void GoToCredits()
{
    SceneManager.LoadScene("Credits");
}
}
