using UnityEngine;
using System;
using System.Collections.Generic;
using AdvancedInspector;

/// <summary>
/// Unity component that builds a dashed ribbon mesh along a Catmull-Rom curve through its child
/// handles and reveals the dashes by vertex colour.
/// </summary>
public class MapPath : MonoBehaviour 
{
	/// <summary>
	/// The first and last entries are control points only; the curve runs from the second to the
	/// second-last, so more than four entries are needed before anything is built.
	/// </summary>
	public List<Transform> splinePoints;

	private Mesh mesh;
	private MeshFilter meshFilter;
	private MeshRenderer meshRender;

	public int numHandlesToGenerate = 8;

	[RangeValue(2f, 30f)]
	[Inspect]
	public int numDashes = 10;

	[RangeValue(3f, 10f)]
	[Inspect]
	public int numDashSubdivs = 3;

	[RangeValue(0f, 1f)]
	[Inspect]
	public float gapSize = 0.5f;

	[Inspect]
	[RangeValue(0f, 10f)]
	public float width = 3f;

	public Material material;

	public Color litColor = Color.white;
	public Color unlitColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);

	private EState CurrentState;

	private int litDash;
	private bool shouldUpdateColours;

	/// <summary>
	/// Init Mesh Links (Mesh Filter, Renderer)
	/// </summary>
	void Awake()
	{
		CurrentState = EState.Hidden;

		shouldUpdateColours = true;

		meshFilter = gameObject.GetComponent<MeshFilter>();

		if (meshFilter == null)
		{
			meshFilter = gameObject.AddComponent<MeshFilter>();
		}

		meshRender = gameObject.GetComponent<MeshRenderer>();

		if (meshRender == null)
		{
			meshRender = gameObject.AddComponent<MeshRenderer>();
		}

		meshRender.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		meshRender.receiveShadows = false;
		meshRender.useLightProbes = false;
		meshRender.material = material;

		if (meshFilter && meshFilter.mesh == null)
		{
			meshFilter.mesh = new Mesh();
		}

		GenerateMesh();
	}

	/// <summary>
	/// Gather all the spline handles on this gameObject.
	/// </summary>
	void GatherSplineHandles()
	{
		// Reset our spline handles.
		splinePoints = new List<Transform>();

		int i = 0;
		
		// Loop through child components....
		foreach (Transform child in transform)
		{
			// Give this a known name for the user.
			child.gameObject.name = "Handle" + i;
			++i;

			// Add this to our list...
			splinePoints.Add(child);
		}
	}

	/// <summary>
	/// Create and insert a new handle at the end of the stroke.
	/// It is always at localZero.
	/// </summary>
	[Inspect]
	void AddHandle()
	{
		AddHandle (Vector3.zero);
	}

	void AddHandle(Vector3 local_pos)
	{
		// Create an empty gameobject that will sit on the spline and define the points the path will cross..
		GameObject newHandle = new GameObject();
		
		// Add this to our transform...
		newHandle.transform.SetParent(transform);

		newHandle.transform.localPosition = local_pos;
		newHandle.transform.localRotation = Quaternion.identity;
		newHandle.transform.localScale = Vector3.one;

		// Name this for the user..
		newHandle.gameObject.name = "Handle" + splinePoints.Count;

		// Add this to the end of our array..
		splinePoints.Add(newHandle.transform);
	}

	[Inspect]
	void GenerateHandles()
	{
		// From the assumption we only have 1 handle.. generate new handles..
		if (splinePoints.Count == 1)
		{
			Vector3 point_from_to = splinePoints[0].localPosition;

			List<Vector3> new_handle_locations = new List<Vector3>();

			// Spaces numHandlesToGenerate-2 points from the local origin to the single handle's
			// position; needs numHandlesToGenerate of at least 4, or the division or list indexing
			// below fails.
			for (int i = 0, l = numHandlesToGenerate-2; i < l; ++i)
			{
				float normal_position = (float)i / (float)(l-1);

				new_handle_locations.Add( point_from_to * normal_position);
			}

			// Now add the first and last ones..
			new_handle_locations.Insert(0, new_handle_locations[0] - (new_handle_locations[1] - new_handle_locations[0]));
			new_handle_locations.Add( new_handle_locations[new_handle_locations.Count-1] + (new_handle_locations[new_handle_locations.Count-1] - new_handle_locations[new_handle_locations.Count-2]));


			// Then discard the current list and add the new ones in..
			foreach (Transform old_trans in splinePoints)
			{
				// DestroyImmediate because this runs from the inspector in edit mode.
				GameObject.DestroyImmediate(old_trans.gameObject);
			}

			splinePoints.Clear();

			// Add all the new handles..
			foreach (Vector3 pos in new_handle_locations)
			{
				AddHandle(pos);
			}
		}
		else
		{
			APPDebug.Log("To run this you should just have one spline point at start of the path...");
		}
	}

	void GenerateMesh()
	{
		if (splinePoints.Count > 4)
		{
			// One vertex pair per subdivision. Example: 10 dashes x 3 subdivisions = 30 pairs, 60
			// vertices.
			int numVertices = numDashes * numDashSubdivs;
			
			// Semi-Generic mesh code... call this with arrays of vertices....
			Vector3[] vertices = new Vector3[numVertices * 2];
			Vector2[] uv = new Vector2[numVertices * 2];
			// Sized for a quad between every consecutive pair, but quads are only written inside a
			// dash, so the slots between dashes stay zero and form degenerate triangles.
			int[] triangles = new int[(numVertices - 1) * 6];

			Color[] colours = new Color[numVertices * 2];

			// Create tri list...
			int currentVert = 0;

			for (int dash_i = 0; dash_i < numDashes; ++dash_i)
			{
				// The route is split into equal shares of t; gapSize removes half its amount from
				// each end of a dash. Example: 10 dashes, gap 0.5, dash 0 spans t 0.025 to 0.075.
				float normalPos = (float)dash_i / (float)numDashes;
				float normalPosNextDash = (float)(dash_i+1) / (float)numDashes;

				// Support dash gaps...
				float start_normal = Mathf.Lerp(normalPos, normalPosNextDash, gapSize*0.5f);
				float end_normal = Mathf.Lerp(normalPosNextDash, normalPos, gapSize*0.5f);
				// Reset per dash so the first pair of each dash is not joined to the last pair of
				// the previous one, which leaves the visible gap.
				bool hasMadeAtleastOnePair = false;

				// numDashSubdivs must be at least 2 or this divides by zero; the inspector range
				// keeps it at 3 or more.
				float stepSize = 1.0f / (numDashSubdivs - 1);

				for (int subDivStep = 0; subDivStep < numDashSubdivs; ++subDivStep)
				{
					float subdivLerp = subDivStep * stepSize;

					Vector3 point = GetSplinePoint( Mathf.Lerp(start_normal, end_normal, subdivLerp), false);

					// Calculate the perpendicular vector we can use to draw tris either side of this point with....
					Vector3 perpendicularVector = Vector3.left;

					// The last pair has no next point, so it takes its direction from the previous
					// point instead; both give the same sign of direction.
					if (subDivStep < numDashSubdivs-1)
					{
						Vector3 nextSubDivPoint = GetSplinePoint( Mathf.Lerp(start_normal, end_normal, (subDivStep+1) * stepSize), false);

						// Calculate direction to next sub divide point...
						Vector3 toNext = point - nextSubDivPoint;

						perpendicularVector = toNext.normalized;
					}
					else
					{
						Vector3 lastSubDivPoint = GetSplinePoint( Mathf.Lerp(start_normal, end_normal, (subDivStep-1) * stepSize), false);

						// Calculate direction from last sub divide point...
						Vector3 fromLast = lastSubDivPoint - point;

						perpendicularVector = fromLast.normalized;
					}

					// Convert our direction vector into a perpendicular one..
					float swap = perpendicularVector.x;
					// Rotates the direction 90 degrees in the XZ plane, so the ribbon is flat and
					// its width lies across the route.
					perpendicularVector.x = -perpendicularVector.z;
					perpendicularVector.z = swap;
					perpendicularVector.y = 0;

					// Finally add the actual direction vector itself...
					vertices[currentVert*2]     = point + perpendicularVector * width * 0.01f;
					vertices[currentVert*2 + 1] = point - perpendicularVector * width * 0.01f;

					// Starts invisible; UpdateColours sets the real colours on the next Update.
					colours[currentVert*2] = colours[currentVert*2 + 1] = Color.clear;

					// Create the UV mapping as well....
					float thisUV = (float)subDivStep / (float)(numDashSubdivs-1);
					uv[currentVert*2] = new Vector2(thisUV, 0f); 
					uv[currentVert*2+1] = new Vector2(thisUV, 1f); 

					// Combine the verts if this isn't the first pair add triangles to connect to last pair..
					if (currentVert > 0 && hasMadeAtleastOnePair) 
					{
						triangles[(currentVert - 1) * 6 + 0] = currentVert * 2 - 2;
						triangles[(currentVert - 1) * 6 + 1] = currentVert * 2 - 1;
						triangles[(currentVert - 1) * 6 + 2] = currentVert * 2;
						
						triangles[(currentVert - 1) * 6 + 3] = currentVert * 2 + 1;
						triangles[(currentVert - 1) * 6 + 4] = currentVert * 2;
						triangles[(currentVert - 1) * 6 + 5] = currentVert * 2 - 1;
					}
					
					// Increase current vert...
					currentVert++;

					// We've done a pair...
					hasMadeAtleastOnePair = true;
				}
			}
			
			// Clear first so the new vertex count does not conflict with the old triangle indices
			// while the arrays are assigned.
			meshFilter.mesh.Clear();
			meshFilter.mesh.vertices = vertices;
			meshFilter.mesh.colors = colours;
			meshFilter.mesh.uv = uv;
			meshFilter.mesh.triangles = triangles;
		}
	}

	void DrawSplineGizmos()
	{
		if (splinePoints.Count > 4)
		{
			for (int dash_i = 0; dash_i < numDashes; ++dash_i)
			{
				float normalPos = (float)dash_i / (float)numDashes; 
				float normalPosNextDash = (float)(dash_i+1) / (float)numDashes;

				// Support dash gaps...
				float start_normal = Mathf.Lerp(normalPos, normalPosNextDash, gapSize*0.5f);
				float end_normal = Mathf.Lerp(normalPosNextDash, normalPos, gapSize*0.5f);

				int numSubdivs = 50;

				for (int subDivStep = 0; subDivStep < numSubdivs; ++subDivStep)
				{
					float point_a_subDivLerp = (float)subDivStep / (float)numSubdivs;
					float point_b_subDivLerp = (float)(subDivStep+1) / (float)numSubdivs;

					Vector3 point_a = GetSplinePoint( Mathf.Lerp(start_normal, end_normal, point_a_subDivLerp), true);
					Vector3 point_b = GetSplinePoint( Mathf.Lerp(start_normal, end_normal, point_b_subDivLerp), true);

					// Calc 1 direction vector - Gizmo specific code....
					Vector3 gizmoDirection = (point_a - point_b).normalized;


					float swap = gizmoDirection.x;
					gizmoDirection.x = -gizmoDirection.z;
					gizmoDirection.z = swap;
					gizmoDirection.y = 0;
					
					// Draw a line across the path at this point to "give width" to the path...
					Gizmos.DrawLine(
						point_a + gizmoDirection * width * 0.01f,
						point_a - gizmoDirection * width * 0.01f);
				}
			}
		}
	}


	/// <summary>
	/// Show up path with a slight increase in opacity
	/// </summary>
	[Inspect]
	public void ShowDull(float show_time)
	{
		if (show_time > 0f)
		{
			// The reveal starts with every dash counted as unlit-from-start; UpdateFill lowers
			// litDash from numDashes to 0 as the tween runs from 0 to 1.
			litDash = numDashes;
			
			iTween.ValueTo (gameObject, iTween.Hash("from", 0f, "to", 1f, "time", show_time, "onupdatetarget", gameObject, "onupdate", "UpdateFill"));
		}
		else
		{
			litDash = 0;
		}
		
		CurrentState = EState.Dull;
		
		shouldUpdateColours = true;
	}
	
	/// <summary>
	/// Show up path with a big increase in opacity
	/// </summary>
	[Inspect]
	public void ShowBright(float show_time)
	{
		if (show_time > 0f)
		{
			litDash = numDashes;
			
			iTween.ValueTo (gameObject, iTween.Hash("from", 0f, "to", 1f, "time", show_time, "onupdatetarget", gameObject, "onupdate", "UpdateFill"));
		}
		else
		{
			litDash = 0;
		}
		
		CurrentState = EState.Bright;
		
		shouldUpdateColours = true;
	}
	
	/// <summary>
	/// Hide the path.
	/// </summary>
	[Inspect]
	public void Hide()
	{
		CurrentState = EState.Hidden;
		
		shouldUpdateColours = true;
	}
	
	void UpdateFill(float f)
	{
		int priorLit = litDash;
		
		// Dashes with index at or above litDash are shown. Example: 10 dashes, f = 0.3 gives
		// litDash 7, so dashes 7 to 9 are visible.
		litDash = (int)Mathf.Round(Mathf.Lerp(numDashes, 0, f));
		
		// Only flags a rebuild when the count changes, so most tween frames cost nothing.
		if (litDash != priorLit)
		{
			shouldUpdateColours = true;
		}
	}
	
	void Update()
	{
		if (shouldUpdateColours)
		{
			UpdateColours();
		}
	}
	
	void UpdateColours()
	{
		// Colour count must match the vertex count of GenerateMesh, so both use numDashes x
		// numDashSubdivs in the same order.
		if (meshFilter && meshFilter.mesh && splinePoints.Count > 4)
		{
			int numVertices = numDashes * numDashSubdivs;
			
			// Create colour list...
			Color[] colours = new Color[numVertices * 2];
			
			int currentVert = 0;
			
			for (int dash_i = 0; dash_i < numDashes; ++dash_i)
			{
				for (int subDivStep = 0; subDivStep < numDashSubdivs; ++subDivStep)
				{
					colours[currentVert*2] = colours[currentVert*2 + 1] = GetDashColor(dash_i);
					
					// Increase current vert...
					currentVert++;
				}
			}
			
			meshFilter.mesh.colors = colours;
		}
		
		
		shouldUpdateColours = false;
	}
	
	Color GetDashColor(int dash_i)
	{
		switch (CurrentState)
		{
			case EState.Hidden:
				return Color.clear;
			case EState.Dull:
				// Dull and Bright differ only by colour; dashes below litDash stay clear until the
				// reveal reaches them.
				return litDash <= dash_i ? unlitColor : Color.clear;
			case EState.Bright:
				return litDash <= dash_i ? litColor : Color.clear;
		}
		
		return Color.clear;
	}

	Vector3 GetSplinePoint(float t, bool world = false)
	{
		if (world)
		{
			// BIG ASSUMPTION TO SIMPLIFY CODE: That the spline points transform sort of matches the splinepoints transform. I have tested it this does work in the map....

			// Work out the 4 points we need to apply to our CatMullRom spline function.
			int firstPoint = 1;
			int lastPoint = splinePoints.Count - 2;

			// Pretty standard lerp maths, get a '0-1' and lerp that to the range of inner points (start and end points are control points and aren't gathered in points)
			int splinePointStart = (int)(Mathf.Floor(Mathf.Lerp(firstPoint, lastPoint, t)));

			// Edge case....
			if (splinePointStart >= lastPoint)
			{
				return splinePoints[lastPoint].position;
			}

			// Fraction of t inside the current segment; the +1 cancels firstPoint, and the clamp
			// keeps float error inside 0..1.
			float newNormalizedT = Mathf.Clamp01((t*(lastPoint-firstPoint)) - splinePointStart + 1);

			return CatmullRom(splinePoints[splinePointStart-1].position, splinePoints[splinePointStart].position, 
				splinePoints[splinePointStart+1].position, splinePoints[splinePointStart+2].position, 
				newNormalizedT);
		}
		else
		{
			// BIG ASSUMPTION TO SIMPLIFY CODE: That the spline points transform sort of matches the splinepoints transform. I have tested it this does work in the map....

			// Work out the 4 points we need to apply to our CatMullRom spline function.
			int firstPoint = 1;
			int lastPoint = splinePoints.Count - 2;

			// Pretty standard lerp maths, get a '0-1' and lerp that to the range of inner points (start and end points are control points and aren't gathered in points)
			int splinePointStart = (int)(Mathf.Floor(Mathf.Lerp(firstPoint, lastPoint, t)));

			// Edge case....
			if (splinePointStart >= lastPoint)
			{
				return splinePoints[lastPoint].localPosition;
			}

			float newNormalizedT = Mathf.Clamp01((t*(lastPoint-firstPoint)) - splinePointStart + 1);

			return CatmullRom(splinePoints[splinePointStart-1].localPosition, splinePoints[splinePointStart].localPosition, 
				splinePoints[splinePointStart+1].localPosition, splinePoints[splinePointStart+2].localPosition, 
				newNormalizedT);
		}
	}


	Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		// Standard Catmull-Rom: passes through p1 at t = 0 and p2 at t = 1, with p0 and p3 setting
		// the tangents.
		Vector3 a = 0.5f * (2f * p1);
		Vector3 b = 0.5f * (p2 - p0);
		Vector3 c = 0.5f * (2f * p0 - 5f * p1 + 4f * p2 - p3);
		Vector3 d = 0.5f * (-p0 + 3f * p1 - 3f * p2 + p3);
		Vector3 pos = (a + (b * t) + (c * t * t) + (d * t * t * t));

		return pos;
	}


	public static Vector3 BezierPt(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		t = Mathf.Clamp01(t);
		float oneMinusT = 1f - t;

		return
			oneMinusT * oneMinusT * oneMinusT * p0 +
			3f * oneMinusT * oneMinusT * t * p1 +
			3f * oneMinusT * t * t * p2 +
			t * t * t * p3;
	}

	public static Vector3 BezierDir(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
	{
		t = Mathf.Clamp01(t);
		float oneMinusT = 1f - t;
		
		return 
			3f * oneMinusT * oneMinusT * (p1 - p0) + 
			6f * oneMinusT * t * (p2 - p1) + 
			3f * t * t * (p3 - p2);
	}

	void OnDrawGizmos()
	{
		Gizmos.color = unlitColor;

		// Rebuilds the handle list from children every gizmo draw, which also renames them
		// Handle0, Handle1 and so on.
		GatherSplineHandles();
		DrawSplineGizmos();

		Gizmos.color = Color.blue;
		foreach (Transform trans in transform)
		{
			Gizmos.DrawWireSphere(trans.position, 0.025f);
		}
	}


	private enum EState
	{
		Hidden = 0,
		Dull = 1,
		Bright = 2,
	}
}
