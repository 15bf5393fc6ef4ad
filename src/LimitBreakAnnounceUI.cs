/*
 * Runs a "limit break" announcement banner: Show sets the texts and, only in play mode, fades the
 * canvas group in while the title slides in from the right and the item panel slides in from the
 * left. Two timers are then started. DoEffect fires when the slide finishes, and Hide fires after
 * DisplayTime more, sliding both parts out the opposite way and fading out. All tweens ignore time
 * scale, so the banner still animates while the game is paused with Time.timeScale at 0.
 */
using UnityEngine;
using TMPro;

[ExecuteInEditMode]
public class LimitBreakAnnounceUI : MonoBehaviour {
	public CanvasGroup CG;
	public TextMeshProUGUI Title;
	public GameObject Item;
	public TextMeshProUGUI ItemDesc;
	public Transform EffectPos;
	public GameObject EffectPrefab;

	public float FadeTime;
	public float SlideTime;
	public float DisplayTime;

	private void Awake() {
		// Because of ExecuteInEditMode this also runs in the editor, so the banner stays invisible
		// until Show fades it in.
		CG.alpha = 0f;
	}
	
	private void Update() {
	}

	/// <summary>
	/// Outside play mode only the texts change, which lets the layout be previewed in the editor
	/// without starting tweens or timers.
	/// </summary>
	public void Show(string title, string description) {
		Title.text = title;
		ItemDesc.text = description;
		if (Application.isPlaying) {
			this.gameObject.SetActive (true);
			CG.alpha = 0f;
			RectTransform tform = Title.transform as RectTransform;
			Vector3 pos = tform.localPosition;
			pos.x = 0f;
			Vector3 target_pos = pos;
			// The title starts off-screen to the right: for a title 400 wide, it starts at x =
			// 1024 + 200 = 1224 and eases to 0.
			pos.x = 1024f + tform.rect.width / 2f;
			tform.localPosition = pos;

			RectTransform tform2 = Item.transform as RectTransform;
			Vector3 pos2 = tform2.localPosition;
			pos2.x = 0f;
			Vector3 target_pos2 = pos2;
			// The item mirrors the title and starts off-screen on the left, so the two parts
			// converge on the centre.
			pos2.x = -(1024f + tform2.rect.width / 2f);
			tform2.localPosition = pos2;
			iTween.ValueTo (this.gameObject, iTween.Hash ("from", 0f, "to", 1f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", this.gameObject, "onupdate", "OnUpdateFade", "delay", 0f));
			iTween.MoveTo(Title.gameObject, iTween.Hash("position", target_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));
			iTween.MoveTo(Item.gameObject, iTween.Hash("position", target_pos2, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));

			// Hide is scheduled from when Show starts, so the banner rests fully in place for
			// DisplayTime after the SlideTime slide-in.
			Invoke ("Hide", SlideTime + DisplayTime);
			Invoke ("DoEffect", SlideTime);
		}
	}

	public void Show(bool hero, string desc) {
		// Same sequence as the other overload, but the title is a localised hero or monster
		// activation string instead of a caller-supplied one.
		Title.text = hero ? "LB_HERO_ACTIVATE".Localise() : "LB_MONSTER_ACTIVATE".Localise();
		ItemDesc.text = desc;
		if (Application.isPlaying) {
			this.gameObject.SetActive (true);
			CG.alpha = 0f;
			RectTransform tform = Title.transform as RectTransform;
			Vector3 pos = tform.localPosition;
			pos.x = 0f;
			Vector3 target_pos = pos;
			pos.x = 1024f + tform.rect.width / 2f;
			tform.localPosition = pos;

			RectTransform tform2 = Item.transform as RectTransform;
			Vector3 pos2 = tform2.localPosition;
			pos2.x = 0f;
			Vector3 target_pos2 = pos2;
			pos2.x = -(1024f + tform2.rect.width / 2f);
			tform2.localPosition = pos2;
			iTween.ValueTo (this.gameObject, iTween.Hash ("from", 0f, "to", 1f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", this.gameObject, "onupdate", "OnUpdateFade", "delay", 0f));
			iTween.MoveTo(Title.gameObject, iTween.Hash("position", target_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));
			iTween.MoveTo(Item.gameObject, iTween.Hash("position", target_pos2, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeOutCubic));

			Invoke ("Hide", SlideTime + DisplayTime);
			Invoke ("DoEffect", SlideTime);
		}
	}

	/// <summary>
	/// The exit mirrors the entry: the title leaves to the left and the item to the right, each by
	/// 1024 plus half its width from x = 0.
	/// </summary>
	public void Hide() {
		if (Application.isPlaying) {
			RectTransform tform = Title.transform as RectTransform;
			Vector3 pos = tform.localPosition;
			pos.x = 0f;
			Vector3 target_pos = pos;
			target_pos.x = -(1024f + tform.rect.width / 2f);

			RectTransform tform2 = Item.transform as RectTransform;
			Vector3 pos2 = tform2.localPosition;
			pos2.x = 0f;
			Vector3 target_pos2 = pos2;
			target_pos2.x = 1024f + tform2.rect.width / 2f;
			iTween.MoveTo(Title.gameObject, iTween.Hash("position", target_pos, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeInCubic));
			iTween.MoveTo(Item.gameObject, iTween.Hash("position", target_pos2, "islocal", true, "time", SlideTime, "ignoretimescale", true, "delay", 0f, "easetype", iTween.EaseType.easeInCubic));

			// The fade-out is delayed by SlideTime, so the alpha only drops after both parts have
			// slid out.
			iTween.ValueTo(this.gameObject, iTween.Hash("from", 1f, "to", 0f, "time", FadeTime, "ignoretimescale", true, "onupdatetarget", this.gameObject, "onupdate", "OnUpdateFade", "oncmpletetarget", this.gameObject, "oncomplete", "OnComplete", "delay", SlideTime));
		}
	}

	public void DoEffect() {
		if (EffectPos) {
			// Clearing earlier effects first keeps repeated announcements from stacking effect
			// instances under EffectPos.
			foreach (Transform child in EffectPos) {
				GameObject.Destroy (child.gameObject);
			}
			GameObject effect = GameObject.Instantiate (EffectPrefab);
			effect.transform.SetParent (EffectPos, false);
		}
	}

	private void OnUpdateFade(float val) {
		CG.alpha = val;
	}

	private void OnComplete() {
		this.gameObject.SetActive (false);
	}
}
