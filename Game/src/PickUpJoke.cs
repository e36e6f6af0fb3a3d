/*
 * deliverJoke destroys the whole GameObject, not only this component.
 */
using UnityEngine;
public class PickUpJoke : MonoBehaviour
{
    public GameObject handPoint;

    public void deliverJoke()
    {
        Destroy(gameObject);
    }
}
