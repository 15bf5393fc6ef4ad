/*
 * Callback targets for iTween: SetColor and SetAlpha change this object's Image when one exists,
 * and OnComplete invokes onComplete if set.
 */
using UnityEngine;
using System;
using UnityEngine.UI;

public class iTweenHelper : MonoBehaviour {
	public Action onComplete;

	void Start() {
	}

	void Update() {
	}

	public void SetColor(Color c) {
		Image image = GetComponent<Image>();
		if (image) {
			image.color = c;
		}
	}

	public void SetAlpha(float a) {
		Image image = GetComponent<Image>();
		if (image) {
			Color c = image.color;
			c.a = a;
			image.color = c;
		}
	}

	public void OnComplete() {
		if (onComplete != null) {
			onComplete();
		}
	}
}
