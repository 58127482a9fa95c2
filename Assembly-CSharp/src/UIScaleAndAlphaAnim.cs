/*
 * Drives the CanvasGroup alpha and the scale on two separate sine waves, each with its own rate
 * and phase. Alpha runs from 0.5 to 1.5, and the scale factor runs from 0.5 to 1 of the scale read
 * in OnEnable.
 */
using UnityEngine;

public class UIScaleAndAlphaAnim : MonoBehaviour
{
    private CanvasGroup canvasGroup;
    public float rateScale = 0.5f;
    public float rateAlpha = 0.75f;
    public float shiftScale;
    public float shiftAlpha;
    private Vector3 scale;

    void OnEnable()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        scale = transform.localScale;
    }

    void Update()
    {
        float alpha = (Mathf.Sin(Time.time * rateAlpha + shiftAlpha) * 0.5f) + 1f;
        float zoom = (Mathf.Sin(Time.time * rateScale + shiftScale) * 0.25f) + 0.75f;

        canvasGroup.alpha = alpha;
        transform.localScale = scale * zoom;
    }
}
