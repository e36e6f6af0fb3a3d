/*
 * Holds one public legacy UI Text reference and has no methods.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DisplayBoxesDestroyed : MonoBehaviour
{
    public Text orderDestroyedText;
}
