/*
 * Holds one public TextMeshProUGUI reference and has no methods.
 */
using UnityEngine;
using TMPro;

public class showScore : MonoBehaviour
{
    public TextMeshProUGUI scoreText;
}
