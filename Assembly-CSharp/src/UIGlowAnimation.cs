/*
 * Pulses the Image's alpha from 0 to 1 and its scale from scaleMin to 1 on one sine wave. With
 * scaleSpeed 0.5 a cycle lasts about 12.6 s, and the RGB read in OnEnable is kept.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIGlowAnimation : MonoBehaviour
{
    private Image image;
    private Color imageColor;

    public float scaleSpeed = 0.5f;
    public float scaleMin = 0.75f;

    private void OnEnable()
    {
        image = GetComponent<Image>();
        imageColor = image.color;
    }
    
    private void Update()
    {
        float shift = (Mathf.Sin(Time.time * scaleSpeed) + 1) * 0.5f;
        float alpha = shift;

        shift = scaleMin + (1f - scaleMin) * shift;
        transform.localScale = Vector3.one * shift;

        imageColor.a = alpha;
        image.color = imageColor;
    }
}
