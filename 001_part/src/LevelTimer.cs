using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;

public class LevelTimer : MonoBehaviour
{
    /// <summary>
    /// Value comes from the Inspector; timerText must be assigned there too.
    /// </summary>
    public float timeLimit;
    public TextMeshProUGUI timerText;
}
