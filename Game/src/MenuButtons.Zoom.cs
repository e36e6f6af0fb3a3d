using System.Collections;
using UnityEngine;

public partial class MenuButtons
{
    /// <summary>
    /// Narrows the camera's field of view by zoomFactor over zoomDuration seconds, one step a
    /// frame, then loads the first level.
    /// </summary>
    IEnumerator ZoomAndLoadFirstLevel()
    {
        float startFieldOfView = mainCamera.fieldOfView;
        float targetFieldOfView = startFieldOfView / zoomFactor;
        float elapsed = 0f;

        while (elapsed < zoomDuration)
        {
            elapsed += Time.deltaTime;
            mainCamera.fieldOfView = Mathf.Lerp(startFieldOfView, targetFieldOfView, elapsed / zoomDuration);
            yield return null;
        }

        PlayGame();
    }
}
