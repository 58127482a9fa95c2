/*
 * In every frame, Update picks a fill amount and a colour from the mode and applies both. The
 * amount scales the fill image along x only, around its pivot, so the pivot decides which side
 * grows.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows val (0..1) as the width of its fill image; the fill's colour follows the mode, and ProgressUnknown sweeps it
/// back and forth instead.
/// </summary>
public class ProgressBar : MonoBehaviour
{
    public enum EMode
    {
        Default,
        ProgressUnknown,
        Paused,
        Error,
    }

    public Image imgFill;

    public float val;

    public EMode Mode = EMode.Default;

    /// <summary>
    /// Multiplies Time.time inside the sine, so 2 gives one sweep cycle about every 3.14 seconds.
    /// </summary>
    public float rateUnknown = 2f;

    private readonly Color colorDefault = new Color(0.2F, 0.8F, 0.2F, 1F);
    private readonly Color colorUnknown = new Color(1F, 1F, 1F, 1F);
    private readonly Color colorPaused = new Color(1F, 0.8F, 0.2F, 1F);
    private readonly Color colorError = new Color(0.9F, 0.2F, 0.2F, 1F);

    void Update()
    {
        // Values outside 0..1 are clamped, so 1.3 shows as full. ProgressUnknown ignores val
        // entirely.
        float shown = Mathf.Clamp01(val);
        switch (Mode)
        {
            case EMode.ProgressUnknown:
                // Sine runs from -1 to 1; adding 1 and halving maps it onto 0..1.
                shown = (Mathf.Sin(Time.time * rateUnknown) + 1F) * 0.5F;
                imgFill.color = colorUnknown;
                break;
            case EMode.Paused:
                imgFill.color = colorPaused;
                break;
            case EMode.Error:
                imgFill.color = colorError;
                break;
            default:
                imgFill.color = colorDefault;
                break;
        }
        imgFill.transform.localScale = new Vector3(shown, 1F, 1F);
    }
}
