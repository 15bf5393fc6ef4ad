/*
 * Draws a straight line once in Start, from startPos to the destination's position or to
 * targetPos, with the given widths. Later movement is not followed.
 */
using UnityEngine;
public class DrawLine : LineDrawerBase
{
	private LineRenderer lineRenderer;
	public float startWidth = 0.5f;
	public float endWidth = 0.5f;

	void Start()
	{
		var targetPos = destination != null ? destination.position : this.targetPos;
		lineRenderer = GetComponent<LineRenderer>();
		
		lineRenderer.SetPosition(0, startPos);
		lineRenderer.SetPosition(1, targetPos);
		lineRenderer.SetWidth(startWidth, endWidth);
	}
}
