using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Shows one card-like item (a booster card, a wildcard): its name and its on-demand picture, which
/// fades in on the front once loaded. Turned past 90 degrees it shows its back, as CardButton does.
/// </summary>
public abstract class OnDemandPictureButton<T> : MonoBehaviour where T : Object
{
	public TextMeshProUGUI Title;
	public Image Icon;
	public CanvasGroup FrontCanvas;
	public GameObject Back;
	public GameObject amountLeft;
	public Button removeButton;

	private T card;
	protected bool loaded;

	protected abstract string GetTitle(T c);
	protected abstract OnDemandSprite GetSprite(T c);

	public T Card
	{
		get { return card; }
		set
		{
			card = value;
			loaded = false;
			if (Title)
			{
				Title.text = card ? GetTitle(card) : string.Empty;
			}
			if (card && Singleton<Session>.Instance != null)
			{
				Singleton<Session>.Instance.StartCoroutine(LoadImage(card));
			}
			else
			{
				loaded = card != null;
			}
		}
	}

	/// <summary>
	/// Runs on the Session so the load goes on while this button is inactive; a button destroyed
	/// or given another card meanwhile is left alone.
	/// </summary>
	private IEnumerator LoadImage(T c)
	{
		OnDemandSprite sprite = GetSprite(c);
		if (sprite != null && !sprite.IsNull)
		{
			yield return sprite.Load(Singleton<Session>.Instance);
		}

		if (this != null && card == c)
		{
			if (Icon && sprite != null && !sprite.IsNull)
			{
				Icon.sprite = sprite.GetReference();
			}
			loaded = true;
		}
	}

	protected bool IsFacingFront()
	{
		float rot = transform.eulerAngles.y;
		return Mathf.Abs(rot) < 90f || Mathf.Abs(rot) > 270f;
	}

	void LateUpdate()
	{
		bool front = IsFacingFront();
		if (Back)
		{
			Back.SetActive(!front);
		}
		if (FrontCanvas)
		{
			// The front fades in (in about a tenth of a second) once the picture is there.
			FrontCanvas.alpha = (front && loaded) ? Mathf.Clamp01(FrontCanvas.alpha + Time.deltaTime * 12f) : 0f;
		}
	}

	public void RotateTo(float angle, float delay = 0f)
	{
		const float anim_duration = 0.5f;

		iTween.RotateTo(this.gameObject, iTween.Hash(
			"rotation", new Vector3(0f, angle, 0f),
			"islocal", true,
			"easetype", iTween.EaseType.easeOutBack,
			"delay", delay * anim_duration,
			"time", anim_duration
			));
	}
}
