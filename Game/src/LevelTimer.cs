/*
 * Holds a float time limit and one TextMeshProUGUI reference.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class LevelTimer : MonoBehaviour
{
    public float timeLimit;
    public TextMeshProUGUI timerText;
}
