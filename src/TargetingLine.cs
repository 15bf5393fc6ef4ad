/*
 * Draws animated aim indicators from this object to one or more combatants. Each target gets a
 * ground reticule and, unless JustReticule is set, a head and a row of scrolling sections laid
 * along an arced path. AddTarget builds the pieces as children. Fire resets the cycle and starts
 * iTween value tweens whose onupdate callbacks write HeadInterp, LineFade and ReticuleFade. Update
 * and UpdateParts read those fields every frame to place and tint each piece. Unless ShowForever
 * is set, Fire also schedules FadeOut, whose last tween calls OnFinished. Targets added after
 * Start get no head tween until Fire runs again.
 */
using System.Collections.Generic;

using UnityEngine;

public class TargetingLine : MonoBehaviour
{
	public Color EnemyTargetColor = Color.red;
	public Color FriendlyTargetColor = Color.green;

	public Color BaseTargetColor {get; set;}
	public GameObject SectionPrefab;
	public GameObject HeadPrefab;
	public GameObject ReticulePrefab;
	public GameObject SplashReticulePrefab;

	public float SectionsPerMetre = 1f;
	public float TotalTime = 1f;

	/// <summary>
	/// Fraction of the cycle time the head takes to travel its path; splash targets also wait this
	/// long, so their head starts once the primary's has arrived.
	/// </summary>
	[AdvancedInspector.Inspect]
	[AdvancedInspector.RangeValueAttribute(0, 1)]
	public float LineMoveEnd = 0.5f;

	/// <summary>
	/// Min is the start of the line fade as a fraction of TotalTime, and max minus min is its
	/// length: 0.5..0.75 with TotalTime 1 fades from 0.5 s to 0.75 s.
	/// </summary>
	[AdvancedInspector.Inspect]
	[AdvancedInspector.RangeValueAttribute(0, 1)]
	public AdvancedInspector.RangeFloat LineFadeOut = new AdvancedInspector.RangeFloat(0.5f, 0.75f);

	[AdvancedInspector.Inspect]
	[AdvancedInspector.RangeValueAttribute(0, 1)]
	public AdvancedInspector.RangeFloat ReticuleFadeIn = new AdvancedInspector.RangeFloat(0.25f, 0.5f);

	[AdvancedInspector.Inspect]
	[AdvancedInspector.RangeValueAttribute(0, 1)]
	public AdvancedInspector.RangeFloat ReticuleFadeOut = new AdvancedInspector.RangeFloat(0.75f, 1f);


	/// <summary>
	/// Metres kept clear at each end of the line; AddTarget turns it into a fraction of the path.
	/// </summary>
	public float MarginDist = 1f;
	public float ScrollSpeed = 0.5f;
	public bool ShowForever {get; set;}
	public bool JustReticule {get; set;}
	public bool RandomTarget {get; set;}
	int RandomSection;

	public float ArcAmount = 0;

	private class TargetLineComponents
	{
		public bool SplashTarget;
		public List<GameObject> Sections;
		public GameObject Head;
		public GameObject Reticule;
		public Transform Source;
		public Transform Target;
		public Transform TargetBase;
		/// <summary>
		/// Head progress from 0 to 1 along the margin-trimmed path, written by OnUpdateHeadPos.
		/// </summary>
		public float HeadInterp = 0;
		public float Margin;
	}

	List<TargetLineComponents> Components;

	void Awake()
	{
		Components = new List<TargetLineComponents>();
	}

	private void Start()
	{
		Fire();
		UpdateParts();
	}

	public bool HasTarget()
	{
		return Components.Count > 0;
	}

	public void AddTarget(Combatant target, bool splash_target = false)
	{
		// A splash line starts at the first target, so it is ignored when no primary target exists
		// yet.
		if (splash_target && Components.Count == 0)
		{
			return;
		}

		TargetLineComponents components = new TargetLineComponents();
		components.SplashTarget = splash_target;
		components.Source = components.SplashTarget ? Components[0].Target : transform;
		components.Target = target.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
		components.TargetBase = target.Performer.GetAttachment(AttachmentPoint.Root);

		// A target missing either attachment is dropped without creating any pieces.
		if (components.Target && components.TargetBase)
		{
			components.Sections = new List<GameObject>();

			if (!JustReticule)
			{
				Vector3 dif = components.Source.position - components.Target.position;
				float dist = dif.magnitude;

				// MarginDist 1 at dist 10 gives 0.1; the 0.3 cap means a short line still spans at
				// least the middle 40 percent.
				components.Margin = MarginDist / dist;
				components.Margin = Mathf.Min(0.3f, components.Margin);

				// dist 10, MarginDist 1 and one section per metre give (10 - 2) * 1 = 8 sections;
				// never fewer than 4, and the cast truncates.
				int count = (int)Mathf.Max(4, (dist - 2 * MarginDist) * SectionsPerMetre);
				for (int i=0; i<count; ++i)
				{
					GameObject section = Instantiate(SectionPrefab);
					components.Sections.Add(section);
					section.transform.SetParent(transform, false);
				}

				components.Head = Instantiate(HeadPrefab);
				components.Head.transform.SetParent(transform, false);
			}

			components.Reticule = components.SplashTarget ? Instantiate(SplashReticulePrefab) : Instantiate(ReticulePrefab);
			components.Reticule.transform.SetParent(transform, false);

			Components.Add(components);
		}
	}

	void Update()
	{
		// Unscaled time keeps the indicator moving when the time scale changes; CurrentTime also
		// spins the reticule.
		CurrentTime += Time.unscaledDeltaTime;

		// In random mode Fire halves the cycle, so it refires at half of TotalTime to move on to
		// the next target.
		if (RandomTarget && CurrentTime > (TotalTime * 0.5f))
		{
			Fire();
		}

		UpdateParts();
	}

	void SetTransform(TargetLineComponents components, Transform t, float interp)
	{
		if (components.Source && components.Target){

			Vector3 dif = components.Source.position - components.Target.position;
			float dist = dif.magnitude;
			float arc = components.SplashTarget ? ArcAmount : ArcAmount;
			Vector3 pos = Vector3.Lerp(components.Source.position, components.Target.position, interp);
			// Sine bump that is zero at both ends and peaks midway: dist 10, ArcAmount 0.2 and
			// interp 0.5 lift the point by 2 m.
			pos.y += (Mathf.Sin(interp*Mathf.PI) * dist * arc);
			t.position = pos;

			// Tilts the piece to follow the arc's slope: with arc 0.2 it is +36 degrees at the
			// source, 0 at the midpoint and -36 at the target.
			float extra_arc = Mathf.Cos(interp * Mathf.PI) * 90f * arc * 2f;
			Quaternion extra = Quaternion.AngleAxis(extra_arc, Vector3.right);
			t.rotation = Quaternion.LookRotation(dif) * extra;
		}
	}

	void UpdateParts()
	{
		for (int i=0; i<Components.Count; ++i)
		{
			TargetLineComponents components = Components[i];

			// The reticule sits on the target's root attachment, not on the point the line aims
			// at.
			components.Reticule.transform.position = components.TargetBase.transform.position;

			Renderer[] renderers;
			renderers = components.Reticule.GetComponentsInChildren<Renderer> ();
			foreach (Renderer r in renderers)
			{
				Color color = BaseTargetColor;
				color.a = ReticuleFade;
				// In random mode only the reticule of the target at RandomSection is shown.
				if (RandomTarget && RandomSection != i)
				{
					color.a = 0;
				}
				r.material.SetColor("_Color", color);
			}

			// Quaternion.EulerAngles takes radians, so the reticule turns one radian per second of
			// CurrentTime.
			components.Reticule.transform.rotation = Quaternion.EulerAngles(0, CurrentTime, 0);

			if (!JustReticule)
			{
				// Sections beyond the head's position are hidden, so the line grows behind the
				// head.
				float max = Mathf.Lerp(components.Margin, 1 - components.Margin, components.HeadInterp);

				SetTransform(components, components.Head.transform, max);

				renderers = components.Head.GetComponentsInChildren<Renderer> ();
				foreach (Renderer r in renderers)
				{
					Color color = BaseTargetColor;
					if (components.HeadInterp <= 0)
					{
						color.a = 0;
					}
					else
					{
						color.a = LineFade;
					}
					r.material.SetColor("_Color", color);
				}

				// As LineFade goes from 1 to 0 this cutoff rises from 0 to 1, hiding sections from
				// the source end first.
				float min =  1-LineFade;

				for (int j=0; j<components.Sections.Count; ++j)
				{
					// Count is at least 4, so the divisor is never zero. Evenly spaced sections
					// are shifted by the scroll offset and wrapped to [0,1): section 2 of 4 at
					// offset 0.4 becomes 1.067, then 0.067.
					float interp = (float)j / (components.Sections.Count-1);
					interp += Time.unscaledTime * ScrollSpeed;
					interp -= Mathf.Floor(interp);

					float section_interp = Mathf.Lerp(components.Margin, 
						1 - components.Margin, interp);
					
					Renderer r = components.Sections[j].GetComponent<Renderer> ();
					if (r)
					{
						// Doubled and clamped, the sine gives full opacity between 1/6 and 5/6 of
						// the path and fades to zero at both ends, so wrapping sections don't pop.
						float section_vis = Mathf.Sin(interp * Mathf.PI);
						section_vis *= 2;
						section_vis = Mathf.Clamp01(section_vis);

						if ((section_interp > max) || 
							(section_interp < min))
						{
							section_vis = 0;
						}

						Color color = BaseTargetColor;
						color.a = section_vis * LineFade;
						r.material.SetColor("_Color", color);
					}

					SetTransform(components, components.Sections[j].transform, section_interp);
				}
			}
		}
	}

	void Fire()
	{
		// The line starts fully visible and the reticule starts hidden until its fade-in tween
		// runs.
		CurrentTime = 0;
		LineFade = 1;
		ReticuleFade = 0;
		float time = TotalTime;

		// Moves the highlight to the next target in turn, wrapping back to 0.
		++RandomSection;
		if (RandomSection > (Components.Count - 1))
		{
			RandomSection = 0;
		}

		if (RandomTarget)
		{
			time *= 0.5f;
		}

		for (int i=0; i<Components.Count; ++i)
		{
			Components[i].HeadInterp = 0;

			if (RandomTarget && RandomSection != i)
			{
				continue;
			}

			float final_delay = Components[i].SplashTarget ? time * LineMoveEnd : 0;

			// One onupdate method serves every target, so x carries the component index and y the
			// progress.
			iTween.ValueTo(gameObject, iTween.Hash(
				"from", new Vector3(i, 0, 0), 
				"to", new Vector3(i, 1, 0), 
				"time", time * LineMoveEnd,
				"delay",final_delay,
				"onupdatetarget", gameObject, 
				"onupdate", "OnUpdateHeadPos",
				"ignoretimescale", true,
				"easetype", iTween.EaseType.easeOutCubic
				));
		}

		float delay1 = time * ReticuleFadeIn.min;
		float time1 = time * (ReticuleFadeIn.max - ReticuleFadeIn.min);
		// With no line to wait for, the reticule fades in at once.
		if (JustReticule)
		{
			delay1 = 0;
		}
		iTween.ValueTo(gameObject, iTween.Hash(
			"from", 0f,
			"to", 1f,
			"time", time1,
			"ignoretimescale", true,
			"onupdatetarget", gameObject, 
			"onupdate", "OnUpdateReticuleFade",
			"delay", delay1
			));

		// With ShowForever set, the lines stay until FadeOut is called, which clears the flag.
		if (!ShowForever)
		{
			FadeOut(LineFadeOut.min, ReticuleFadeOut.min);
		}
	}

	public void FadeOut(float line_fade_out_pct = 0, float reticule_fade_out_pct = 0)
	{
		// Delays and lengths here use the full TotalTime, even in random mode.
		float delay0 = TotalTime * line_fade_out_pct;
		float time0 = TotalTime * (LineFadeOut.max - LineFadeOut.min);
		iTween.ValueTo(gameObject, iTween.Hash(
			"from", 1f,
			"to", 0f,
			"time", time0,
			"ignoretimescale", true,
			"onupdatetarget", gameObject, 
			"onupdate", "OnUpdateLineFade",
			"delay", delay0
			));

		float delay1 = TotalTime * reticule_fade_out_pct;
		float time1 = TotalTime * (ReticuleFadeOut.max - ReticuleFadeOut.min);
		iTween.ValueTo(gameObject, iTween.Hash(
			"from", 1f,
			"to", 0f,
			"time", time1,
			"ignoretimescale", true,
			"onupdatetarget", gameObject, 
			"onupdate", "OnUpdateReticuleFade",
			"delay", delay1
			));

		// Timer tween that lasts as long as the later of the two fades and calls OnFinished when
		// it completes; Dummy takes its updates and does nothing.
		iTween.ValueTo(gameObject, iTween.Hash(
			"from", 1f,
			"to", 0f,
			"time", Mathf.Max(time1 + delay1, time0 + delay0),
			"onupdatetarget", gameObject, 
			"onupdate", "Dummy",
			"oncompletetarget", gameObject, 
			"oncomplete", "OnFinished"
			));

		ShowForever = false;
	}

	void OnUpdateHeadPos(Vector3 head_pos)
	{
		// Rounds the tweened x back to the index of the component it belongs to.
		int i = (int)Mathf.Round(head_pos.x);
		Components[i].HeadInterp = head_pos.y;
	}

	float LineFade;
	void OnUpdateLineFade(float fade)
	{
		LineFade = fade;
	}

	float ReticuleFade;
	void OnUpdateReticuleFade(float fade)
	{
		ReticuleFade = fade;
	}

	float CurrentTime;

	void Dummy(float fade) {}

	/// <summary>
	/// Reading r.material made a copy for each renderer, so those copies are destroyed before the
	/// object. When Game.Instance is missing, the cycle starts again instead.
	/// </summary>
	void OnFinished()
	{
		// not quitting application / scene unloading
		if (Game.Instance)
		{
			foreach (TargetLineComponents components in  Components)
			{
				Renderer[] renderers;

				renderers = components.Reticule.GetComponentsInChildren<Renderer> ();
				foreach (Renderer r in renderers)
				{
					DestroyImmediate(r.material);
				}

				if (!JustReticule)
				{
					renderers = components.Head.GetComponentsInChildren<Renderer> ();
					foreach (Renderer r in renderers)
					{
						DestroyImmediate(r.material);
					}

					for (int i = 0; i < components.Sections.Count; ++i)
					{
						Renderer r = components.Sections[i].GetComponent<Renderer> ();
						if (r)
						{
							DestroyImmediate(r.material);
						}
					}
				}
			}

			Destroy(gameObject);
		}
		else
		{
			Fire();
		}
	}
}
