/*
 * Drives Animator parameters and layer weights from randomized timers. TimedAnimation collects the
 * child animators and initializes each configured timer in Start, then each frame passes every
 * animator to every timer's Update. A timer's clock advances once per frame. When its randomly
 * drawn trigger time passes, or its key is released, it fires and draws a new time. Trigger timers
 * set an animator trigger; float timers pick a new random target and ease a float parameter or a
 * named layer's weight toward it over a random transition time.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class TimedAnimationBase
{
	public string					Name;
	protected int					_NameHash = 0;

	public float					MinTriggerTime;
	public float					MaxTriggerTime;
	public KeyCode					Key;
	
	/// <summary>
	/// Zero or less disables timed firing, which leaves only the key able to fire the timer.
	/// </summary>
	private float 					TriggerTime;
	protected float					CurrentTime;
	protected int					LastFrame = -1;
	protected bool					Fired;

	public int NameHash
	{
		get 
		{
			return _NameHash;
		}
		
		set 
		{
			_NameHash = value;
		}
	}

	
	/// <summary>
	/// Must run before any Update: it hashes Name for the animator calls and draws the first
	/// trigger time.
	/// </summary>
	public void Init()
	{
		NameHash = Animator.StringToHash(Name);
		
		InitTimers();
	}
	
	public virtual void Update(Animator animator)
	{	
		// Time advances once per frame, however many animators share this timer.
		bool newFrame = LastFrame != Time.frameCount;
		if ( newFrame )
		{
			LastFrame = Time.frameCount;
			// Cleared at each new frame, so Fired means the timer fired during the current frame.
			Fired = false;
			CurrentTime += Time.deltaTime;
		}
		
		if ( newFrame && TriggerTime > 0 && CurrentTime > TriggerTime )
		{
			Trigger(animator);
		}
		
		// Checked only on the first animator of the frame; the other animators learn of the press
		// through the trigger subclass's catch-up.
		if ( newFrame && Key != KeyCode.None )
		{
			if ( Input.GetKeyUp(Key) )
				Trigger(animator);
		}
	}
	
	public virtual void Trigger(Animator animator)
	{
		Fired = true;
		// Resets CurrentTime to zero, so the next countdown starts from this trigger.
		InitTimers();
	}
	
	protected virtual void InitTimers()
	{
		CurrentTime = 0;
		// Example: Min 2, Max 4 and Random.value 0.25 give a trigger after 2.5 seconds.
		TriggerTime = Mathf.Lerp(MinTriggerTime,MaxTriggerTime,Random.value);
	}
}

[System.Serializable]
public class TimedAnimationTrigger : TimedAnimationBase
{
	public override void Update(Animator animator)
	{
		// Read before base.Update updates LastFrame; it is true for every animator after the first
		// in a frame.
		bool sameFrame = LastFrame == Time.frameCount;
		base.Update(animator);
		
		// Animators after the first in a frame receive a trigger fired for the first.
		if ( sameFrame && Fired )
			animator.SetTrigger(NameHash);
	}
	
	public override void Trigger(Animator animator)
	{
		base.Trigger(animator);
		
		animator.SetTrigger(NameHash);
	}
}

[System.Serializable]
public class TimedAnimationFloat : TimedAnimationBase
{
	public enum EMode
	{
		Parameter,
		LayerWeight,
	}
	
	public float					MinTransitionTime;
	public float					MaxTransitionTime;
	
	private float					TransitionTime;
	
	public float					MinValue;
	public float					MaxValue;
	
	
	public bool 					LinearTransition;
	
	private float					PreviousValue;
	private float					DesiredValue;
	
	public EMode					Mode;
	
	/// <summary>
	/// Index of the layer named Name in each animator, or -1 when no layer matches; it is found
	/// once per animator and then reused.
	/// </summary>
	private Dictionary<Animator,int> LayerLookups;
	
	public override void Update (Animator animator)
	{
		base.Update (animator);
		
		if ( Mode == EMode.LayerWeight )
		{
			if ( LayerLookups == null )
				LayerLookups = new Dictionary<Animator, int>();
			
			if ( LayerLookups != null && !LayerLookups.ContainsKey(animator) )
			{
				int index = -1;
				for(int i = 0; i < animator.layerCount; i++)
				{
					// The loop does not stop at a match, so the last layer with this name wins.
					if ( animator.GetLayerName(i) == Name )
					{
						index = i;
					}
				}
				
				LayerLookups.Add(animator, index);
			}
		}
		
		
		// Interpolate
		if ( TransitionTime <= 0 || CurrentTime > TransitionTime)
		{
			if ( Mode == EMode.Parameter)
				animator.SetFloat(NameHash,DesiredValue);	
			else if ( LayerLookups != null && LayerLookups.ContainsKey(animator) )
			{
				if (LayerLookups[animator] >= 0 )
					animator.SetLayerWeight(LayerLookups[animator], DesiredValue);	
			}
		}
		else 
		{
			float current = Mathf.Clamp(CurrentTime/TransitionTime,0,1);
			float value = LinearTransition ? Mathf.Lerp(PreviousValue,DesiredValue,current) : Mathf.SmoothStep(PreviousValue,DesiredValue,current);
			
			if ( Mode == EMode.Parameter)
				animator.SetFloat(NameHash,value);		
			else if ( LayerLookups != null && LayerLookups.ContainsKey(animator) )
			{
				if (LayerLookups[animator] >= 0 )
					animator.SetLayerWeight(LayerLookups[animator], value);
			}
		}
	}
	
	public override void Trigger(Animator animator)
	{
		base.Trigger(animator);
		
		// The new transition starts from the previous target; before the first trigger both values
		// are zero.
		PreviousValue = DesiredValue;
		
		DesiredValue = Mathf.Lerp(MinValue,MaxValue,Random.value);
	}
	
	protected override void InitTimers()
	{
		base.InitTimers();
		
		// The transition length is drawn again at every trigger, together with the trigger time.
		TransitionTime = Mathf.Lerp(MinTransitionTime,MaxTransitionTime,Random.value);
	}
}

public class TimedAnimation : MonoBehaviour
{
	// Connects to animator params
	// Timer how long to wait till blending in new state
	
	Animator[]						Animators;
		
	public TimedAnimationTrigger[]	TriggerParameters = new TimedAnimationTrigger[0];
	public TimedAnimationFloat[]	FloatParameters = new TimedAnimationFloat[0];
	
	List<TimedAnimationBase>		Timers = new List<TimedAnimationBase>();
			
	void Start()
	{
		// Collected once and including this object's own Animator; animators added later are not
		// driven.
		Animators = gameObject.GetComponentsInChildren<Animator>();
		
		
		for(int i = 0; i < TriggerParameters.Length; i++)
		{
			TriggerParameters[i].Init();
			Timers.Add(TriggerParameters[i]);
		}
		
		for(int i = 0; i < FloatParameters.Length; i++)
		{
			FloatParameters[i].Init();
			Timers.Add(FloatParameters[i]);
		}
	}
	
	void Update()
	{
		for(int i = 0; i < Timers.Count; i++)
		{
			for(int a = 0; a < Animators.Length; a++)
			{
				// Every timer drives every child animator; its time advances once per frame and a
				// trigger reaches every animator.
				Timers[i].Update(Animators[a]);
			}
		}
	}
}
