using UnityEngine;

public class OrderManager : MonoBehaviour
{
    public GameObject boxPrefab;       // Prefab de la caja
    public Transform boxContainer;     // Contenedor padre en la jerarquía

    // Método para generar las cajas en el contenedor
    public void GenerateOrder()
    {

        // Each call adds one more box under boxContainer; earlier boxes are never removed here.
        GameObject newBox = Instantiate(boxPrefab, boxContainer);
    }
}
