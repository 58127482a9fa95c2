/*
 * Animates a star built from an outer image, an inner image and any child images whose names
 * contain StarLit. Each frame the two main layers spin, and the lit bits pulse in scale and alpha
 * on one sine wave. The outer and inner alpha follow the lit alpha. Children are looked up in
 * OnEnable, so the StarOut and StarIn children must exist by then for Update to work.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class StarAnimation : MonoBehaviour
{
    private Image imageStarOut;
    private Image imageStarIn;
    private Image[] imageStarLitBits;

    public float shiftPhase;

    private float rateRotatingIn = 100f;
    private float rateRotatingOut = 120f;

    private float rateAnimating = 1f;
    private float rateScaling = 0.75f;
    private float rateAlpha = 0.25f;

    private Color colorStarOut;
    private Color colorStarLit;

    void OnEnable()
    {
        imageStarOut = transform.Find("StarOut").GetComponent<Image>();
        imageStarIn = transform.Find("StarIn").GetComponent<Image>();
        imageStarLitBits = transform.GetComponentsInChildren<Image>().Where(i => i.gameObject.name.Contains("StarLit")).ToArray();

        colorStarOut = new Color(1F, 1F, 1F, 1F);
        colorStarLit = new Color(1F, 1F, 1F, 1F);
    }

    void Update()
    {
        imageStarOut.transform.localRotation *= Quaternion.Euler(Vector3.back * Time.deltaTime * rateRotatingOut);
        imageStarIn.transform.localRotation *= Quaternion.Euler(Vector3.back * Time.deltaTime * rateRotatingIn);

        float shift = (Mathf.Sin(Time.time * rateAnimating + shiftPhase) + 1F) * 0.5F;
        // With rateScaling 0.75 the 0..1 wave becomes 0.25..1; for example, 0 gives 0.25.
        shift = (shift * rateScaling) + (1F - rateScaling);

        colorStarLit.a = 1F - (shift * rateAlpha);
        for (int i = 0; i < imageStarLitBits.Length; i++)
        {
            var img = imageStarLitBits[i];
            img.transform.localScale = Vector3.one * shift;
            img.color = colorStarLit;
        }

        // A lit alpha of 0.75 gives 1 - 0.125 - 0.25 = 0.625, and a lit alpha of 0.9375 gives
        // 0.71875.
        colorStarOut.a = (1F - ((1F - colorStarLit.a) * 0.5F)) - 0.25F;
        imageStarOut.color = colorStarOut;
        imageStarIn.color = colorStarOut;
    }
}
