/*
 * Fades the object's CanvasGroup out after a 0.15 s pause, removing 5 alpha units per second, so a
 * fade from 1 takes about 0.2 s; the object is then destroyed.
 */
using System.Collections;
using UnityEngine;


public class UIDarkScreen : MonoBehaviour
{
    float alpha;
    CanvasGroup canvasGroup;

    void Start()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        alpha = canvasGroup.alpha;

        StartCoroutine(Coroutine_DarkenScreen());
    }

    IEnumerator Coroutine_DarkenScreen()
    {
        yield return new WaitForSeconds(0.15f);
        while (alpha > 0f)
        {
            alpha -= Time.deltaTime * 5f;
            canvasGroup.alpha = alpha;
            yield return null;
        }

        Destroy(gameObject);
    }
}
