/*
 * Shows at most one of a play button and a pause button, or neither. Their clicks are forwarded to
 * the public clkPlay and clkPause events, so listeners need no reference to the buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class UiProgressControls : MonoBehaviour
{
    public UnityEvent clkPlay = new UnityEvent();
    public UnityEvent clkPause = new UnityEvent();

    public Button btnPlay;
    public Button btnPause;
    public Main main;

    /// <summary>
    /// True when either button is active by its own flag; a hidden parent does not make this false.
    /// </summary>
    public bool IsShown
    {
        get
        {
            return btnPlay.gameObject.activeSelf || btnPause.gameObject.activeSelf;
        }
    }

    void Start()
    {
        btnPlay.onClick.AddListener(OnClickPlay);
        btnPause.onClick.AddListener(OnClickPause);
    }

    public void Hide()
    {
        btnPlay.gameObject.SetActive(false);
        btnPause.gameObject.SetActive(false);
    }

    public void ShowPlay()
    {
        btnPlay.gameObject.SetActive(true);
        btnPause.gameObject.SetActive(false);
    }

    public void ShowPause()
    {
        btnPlay.gameObject.SetActive(false);
        btnPause.gameObject.SetActive(true);
    }

    private void OnClickPlay()
    {
        clkPlay.Invoke();
    }

    private void OnClickPause()
    {
        clkPause.Invoke();
    }
}
