/*
 * Draws a jagged five-point line from startPos to a target. The three inner points sit evenly
 * along the straight path, and each is pushed randomly by up to randomScale on every axis.
 * DrawLightning builds the line in Start and rebuilds it every Update, so the bolt flickers and
 * follows a moving destination. DrawLine draws a plain two-point line once, and both use the
 * endpoints declared in LineDrawerBase.
 */
using UnityEngine;

/// <summary>
/// Shared endpoint data; when destination is set, its position replaces targetPos.
/// </summary>
public class LineDrawerBase : MonoBehaviour
{
	public Vector3 startPos;
	public Transform destination;
	public Vector3 targetPos;
}
public class DrawLightning : LineDrawerBase
{
	/// <summary>
	/// Per-axis step between evenly spaced points, recomputed each time the line is built.
	/// </summary>
	private float incrementX;
	private float incrementY;
	private float incrementZ;
	/// <summary>
	/// Inner points are written to fixed indices 1 to 3, while the end point goes to
	/// numInbetweens+1. The layout therefore assumes this value is 3 and a LineRenderer holding at
	/// least five positions.
	/// </summary>
	private int numInbetweens = 3;
	private LineRenderer lineRenderer;
	public float randomScale = 1.0f;
	public float startWidth = 0.95f;

	void Start()
	{
		var targetPos = destination != null ? destination.position : this.targetPos;
		lineRenderer = GetComponent<LineRenderer>();
		// Example: start (0,0,0) and target (8,0,0) give a step of 8/4 = 2, so before jitter the
		// inner points centre on x = 2, 4 and 6.
		incrementX = (targetPos.x - startPos.x)/(numInbetweens+1);
		incrementY = (targetPos.y - startPos.y)/(numInbetweens+1);
		incrementZ = (targetPos.z - startPos.z)/(numInbetweens+1);

		// Random.Range draws each axis independently, so with randomScale 1 a point can land
		// anywhere in a 2-unit cube around its even spot.
		Vector3 posInbetweens1 = new Vector3(Random.Range(startPos.x + incrementX-randomScale, startPos.x + incrementX+randomScale),
		                                     Random.Range(startPos.y + incrementY-randomScale, startPos.y + incrementY+randomScale),
		                                     Random.Range(startPos.z + incrementZ-randomScale, startPos.z + incrementZ+randomScale));

		Vector3 posEnd = new Vector3(Random.Range(startPos.x + incrementX*2.0f-randomScale, startPos.x + incrementX*2.0f+randomScale),
		                             Random.Range(startPos.y + incrementY*2.0f-randomScale, startPos.y + incrementY*2.0f+randomScale),
		                             Random.Range(startPos.z + incrementZ*2.0f-randomScale, startPos.z + incrementZ*2.0f+randomScale));

		Vector3 posEnd1 = new Vector3(Random.Range(startPos.x + incrementX*3.0f-randomScale, startPos.x + incrementX*3.0f+randomScale),
		                              Random.Range(startPos.y + incrementY*3.0f-randomScale, startPos.y + incrementY*3.0f+randomScale),
		                              Random.Range(startPos.z + incrementZ*3.0f-randomScale, startPos.z + incrementZ*3.0f+randomScale));

		lineRenderer.SetPosition(0, startPos);
		lineRenderer.SetPosition(1, posInbetweens1);
		lineRenderer.SetPosition(2, posEnd);
		lineRenderer.SetPosition(3, posEnd1);
		lineRenderer.SetPosition(numInbetweens+1, targetPos);
		// Width is set only here; Update moves the points but keeps this width.
		lineRenderer.SetWidth(startWidth, startWidth);
	}

	void Update()
	{
		// Repeats the Start layout with fresh random offsets, so the shape changes every frame
		// even when both ends are still.
		var targetPos = destination != null ? destination.position : this.targetPos;
		incrementX = (targetPos.x - startPos.x)/(numInbetweens+1);
		incrementY = (targetPos.y - startPos.y)/(numInbetweens+1);
		incrementZ = (targetPos.z - startPos.z)/(numInbetweens+1);
		
		Vector3 posInbetweens1 = new Vector3(Random.Range(startPos.x + incrementX-randomScale, startPos.x + incrementX+randomScale),
		                                     Random.Range(startPos.y + incrementY-randomScale, startPos.y + incrementY+randomScale),
		                                     Random.Range(startPos.z + incrementZ-randomScale, startPos.z + incrementZ+randomScale));
		
		Vector3 posEnd = new Vector3(Random.Range(startPos.x + incrementX*2.0f-randomScale, startPos.x + incrementX*2.0f+randomScale),
		                             Random.Range(startPos.y + incrementY*2.0f-randomScale, startPos.y + incrementY*2.0f+randomScale),
		                             Random.Range(startPos.z + incrementZ*2.0f-randomScale, startPos.z + incrementZ*2.0f+randomScale));
		
		Vector3 posEnd1 = new Vector3(Random.Range(startPos.x + incrementX*3.0f-randomScale, startPos.x + incrementX*3.0f+randomScale),
		                              Random.Range(startPos.y + incrementY*3.0f-randomScale, startPos.y + incrementY*3.0f+randomScale),
		                              Random.Range(startPos.z + incrementZ*3.0f-randomScale, startPos.z + incrementZ*3.0f+randomScale));
		
		lineRenderer.SetPosition(0, startPos);
		lineRenderer.SetPosition(1, posInbetweens1);
		lineRenderer.SetPosition(2, posEnd);
		lineRenderer.SetPosition(3, posEnd1);
		lineRenderer.SetPosition(numInbetweens+1, targetPos);
	}
}
