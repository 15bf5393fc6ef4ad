/*
 * Fades a CanvasGroup's alpha in or out over a given time using unscaled time, so fades keep
 * running while the time scale is zero. Show chains a fade-in, a hold and an automatic fade-out;
 * calling FadeIn or FadeOut cancels a pending hold.
 */
using UnityEngine;

public class UIFader : MonoBehaviour {

	enum State { FadedOut, FadedIn, FadingOut, FadingIn }

	CanvasGroup CG;
	State CurrentState;
	float FadeTime;
	float DisplayTime;
	float FadeOutTime;

	void Awake()
	{
		FadeTime = 0f;
		// -1 means no automatic fade-out; only Show sets a non-negative hold.
		DisplayTime = -1f;
		CG = GetComponent<CanvasGroup>();

		if(CG)
		{
			if(CG.alpha <= 0f)
			{
				CurrentState = State.FadedOut;
			}
			else
			{
				// Any partly visible start is treated as fully shown.
				CG.alpha = 1f;
				CurrentState = State.FadedIn;
			}
		}
	}

	public bool IsFadedOut()
	{
		return CurrentState == State.FadedOut;
	}

	public bool IsFadedIn()
	{
		return CurrentState == State.FadedIn;
	}

	public void FadeIn(float time)
	{
		if(CurrentState != State.FadedIn)
		{
			FadeTime = time;
			CurrentState = State.FadingIn;
			DisplayTime = -1f;
		}
	}

	public void FadeOut(float time)
	{
		if(CurrentState != State.FadedOut)
		{
			FadeTime = time;
			CurrentState = State.FadingOut;
			DisplayTime = -1f;
		}
	}

	public void Show(float fade_in_time, float display_time, float fade_out_time)
	{
		FadeIn(fade_in_time);
		// Set after FadeIn, because FadeIn resets the hold. E.g. Show(0.5, 2, 0.5) fades in over
		// half a second, holds two seconds, then fades out over half a second; if already faded
		// in, the hold starts now.
		DisplayTime = display_time;
		FadeOutTime = fade_out_time;
	}

	void Update () {
		if(CG)
		{
			switch(CurrentState)
			{
			case State.FadingIn:		
				if(FadeTime > 0f)
				{
					// Alpha moves by 1/FadeTime per second from its current value, so a fade
					// started halfway takes half the time; a time of zero or less jumps at once.
					CG.alpha += Time.unscaledDeltaTime / FadeTime;
				}
				else
				{
					CG.alpha = 1f;
				}
				if(CG.alpha >= 1f)
				{
					CG.alpha = 1f;
					CurrentState = State.FadedIn;
				}

				break;
			case State.FadingOut:
				if(FadeTime > 0f)
				{
					CG.alpha -= Time.unscaledDeltaTime / FadeTime;
				}
				else
				{
					CG.alpha = 0f;
				}
				
				if(CG.alpha <= 0f)
				{
					CurrentState = State.FadedOut;
					CG.alpha = 0f;
				}

				break;
			case State.FadedIn:
				if(DisplayTime >= 0f)
				{
					DisplayTime -= Time.unscaledDeltaTime;
					if(DisplayTime <= 0f)
					{
						FadeOut(FadeOutTime);
					}
				}
				break;
			}
		}
	}
}
