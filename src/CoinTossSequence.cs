/*
 * Plays the coin toss result overlay. Play shows the background, spawns a win or loss particle
 * effect and fades the canvas group in with iTween. When the tween finishes, OnComplete sets
 * Finished, and only after that does Dismiss hide the overlay and run the callback passed to Play.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

using TMPro;

using AdvancedInspector;

public class CoinTossSequence : MonoBehaviour
{
  public TextMeshProUGUI titleText;
  public Text winnerText;
  public Text bonusText;
  public Image BG;
  public GameObject winEffectPrefab;
  public GameObject lossEffectPrefab;
  public CanvasGroup canvasGroup;

  public float fadeInTime;
  public float fadeInDelay;

  bool Playing;
  bool Finished;

  ParticleSystemAutoDestroy effectInstance;

  Action onFinished;

	void Awake()
	{
    BG.gameObject.SetActive(false);
	}

  void Update () 
  {
  }

  /// <summary>
  /// Inspector buttons that play a win or a loss with no callback.
  /// </summary>
  [Inspect]
  public void TestWin()
  {
    Play(true, null);
  }

  [Inspect]
  public void TestLose()
  {
    Play(false, null);
  }

  public void Play( bool won, Action on_finished )
  {
    BG.gameObject.SetActive(true);
    Playing = true;
    Finished = false;
    // The effect is parented to the background, so hiding the background on Dismiss hides it too.
    var effect = won ? Instantiate(winEffectPrefab) : Instantiate(lossEffectPrefab);
    effect.transform.SetParent(BG.transform, false);
    effectInstance = effect.GetComponent<ParticleSystemAutoDestroy>();

    // Alpha starts at zero, so nothing shows during fadeInDelay before the tween starts.
    canvasGroup.alpha = 0;

    // iTween calls OnUpdateTextAlpha by name with values going from 0 to 1 over fadeInTime after
    // fadeInDelay, and then calls OnComplete.
    iTween.ValueTo( gameObject, iTween.Hash( "from", 0f,
                                         "to", 1f,
                                         "time", fadeInTime,
                                         "delay", fadeInDelay,
                                         "onupdatetarget", gameObject,
                                         "onupdate", "OnUpdateTextAlpha",
                                         "oncompletetarget", gameObject,
                                         "oncomplete", "OnComplete" ) );

    // The callback is stored after the tween starts; it runs later, from Dismiss.
    onFinished = on_finished;
  }

  public void Dismiss()
  {
    // Dismiss does nothing until the fade completes. Finished is not reset here, so later
    // Dismiss calls still pass until the next Play.
    if (Finished)
    {
      if (effectInstance)
        Destroy(effectInstance.gameObject);
      Finished = true;

      Playing = false;
      BG.gameObject.SetActive(false);
      if (onFinished != null)
        onFinished();
      // Cleared after it runs, so one Play's callback fires at most once.
      onFinished = null;
    }
  }

  public void OnComplete()
  {
    // Called by name from the iTween completion.
    Finished = true;
  }

  public bool IsPlaying()
  {
    return Playing;
  }

  public bool IsFinished()
  {
    return Finished;
  }

  public void OnUpdateTextAlpha(float alpha)
  {
    canvasGroup.alpha = alpha;
  }
}
