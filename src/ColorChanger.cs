/*
 * Alternates this object's Renderer material between white and black, holding each color for five
 * seconds, from a coroutine that Start launches once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ColorChanger : MonoBehaviour
{
    private Renderer rendererComponent;

    void Start()
    {
        rendererComponent = GetComponent<Renderer>();

        if (rendererComponent == null)
        {
            Debug.LogWarning("No Renderer component found on this GameObject. The script ColorChanger needs a Renderer component to function.");
            // Returning here means the color coroutine never starts, so the object keeps its
            // original color.
            return;
        }

        StartCoroutine(ChangeColor());
    }

    IEnumerator ChangeColor()
    {
        while (true)
        {
            // Change to white
            rendererComponent.material.color = Color.white;
            yield return new WaitForSeconds(5);

            // Change to black
            rendererComponent.material.color = Color.black;
            yield return new WaitForSeconds(5);
        }
    }
}
