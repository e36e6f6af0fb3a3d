/*
 * Stores two lifetime bounds and an order name that SetName overwrites.
 */
using UnityEngine;

public class OrderActions : MonoBehaviour
{
    public float minLifetime;
    public float maxLifetime;

    public string orderName;

    public void SetName(string name)
    {
        orderName = name;
    }
}
