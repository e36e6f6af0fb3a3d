/*
 * Keeps one shared counter through the static Instance and counts each IncrementCounter call.
 */
using UnityEngine;

public class BoxCounter : MonoBehaviour
{
    public static BoxCounter Instance { get; private set; }

    public int BoxesDestroyed { get; private set; }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            // A later duplicate destroys its whole GameObject, so Instance keeps the first.
            Destroy(gameObject);
        }
    }

    public void IncrementCounter()
    {
        BoxesDestroyed++;
        Debug.Log("Boxes Destroyed: " + BoxesDestroyed);
    }
}
