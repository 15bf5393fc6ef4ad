/*
 * Lets a UI Image be desaturated. Awake gives the Image its own copy of the shared desaturation
 * material, so one image's setting doesn't change the others. Unity UI then calls
 * GetModifiedMaterial, which writes the assigned UIDesaturate's current amount into _Desaturation.
 * The copy is owned here and destroyed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDesaturateMaterialModifier : MonoBehaviour, IMaterialModifier {
	public bool ignoreDesaturate;

	private Material material;
	private Image image;

	private UIDesaturate uiDesaturate;

	public UIDesaturate UIDesaturate {
		get {
			return uiDesaturate;
		}
		set {
			uiDesaturate = value;
		}
	}

	private void Awake() {
		if (ignoreDesaturate) {
			return;
		}

		this.image = this.GetComponent<Image>();
		if (this.image != null) {
			this.material = Instantiate(Globals.UIDesaturationMaterial);
			this.image.material = this.material;
			// Forces the Image to rebuild its material, so the modifier runs with the new one.
			this.image.RecalculateMasking();
		}
	}

	public Material GetModifiedMaterial(Material baseMaterial) {
		if (ignoreDesaturate) {
			return baseMaterial;
		}

		if (this.UIDesaturate != null && this.image != null) {
			// Writes onto the material passed in, with no extra copy made.
			baseMaterial.SetFloat("_Desaturation", UIDesaturate.CurrentDesaturation);
		}

		return baseMaterial;
	}

	private void OnEnable() {
		if (this.image != null) {
			this.image.RecalculateMasking();
		}
	}

	private void OnDestroy() {
		if (this.material != null) {
			Destroy(this.material);
		}
	}
}
