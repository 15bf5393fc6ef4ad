/*
 * After Launch, moves an object in a straight line from a start point to an end point at a fixed
 * speed, then shuts down its particles and fades its lights through ParticleSystemAutoDestroy.
 */
using UnityEngine;
using AdvancedInspector;

#pragma warning disable 0108

[AdvancedInspector.AdvancedInspector]
public class ParticleTargetHoming : MonoBehaviour
{

    [Inspect]
    public float Speed = 15.0f;
    private bool Active;
	
	Vector3 StartPos;
	Vector3 EndPos;

    float CurrentTime;
    float TotalTime;
	
	void Awake()
	{
        Active = false;
	}
	
	[Inspect]
	public void Launch(Vector3 start, Vector3 end)
	{
		Active = true;
		
		CurrentTime = 0;
		StartPos = start;
		EndPos = end;

        transform.position = StartPos;

        float distance = Vector3.Distance(StartPos, EndPos);

        // 30 units at Speed 15 takes 2 seconds; a zero distance gives zero time, so the first
        // Update clamps the progress to 1 and shuts down.
        TotalTime = distance / Speed;
	}
	
	void Update () 
	{
        if(Active)
        {
            CurrentTime += UnityEngine.Time.deltaTime;

            float p = Mathf.Clamp01(CurrentTime / TotalTime);
            
            transform.localPosition = Vector3.Lerp(StartPos, EndPos, p);

            if(p >= 1.0f)
            {
                Shutdown();
            }
        }//active
	}
	
	void Shutdown()
	{	
		ParticleSystemAutoDestroy Destroyer = GetComponent<ParticleSystemAutoDestroy>();

        if (Destroyer)
        {
            Destroyer.ShutDownParticles();
			Destroyer.FadeOutLights(15.0f);
		}
        
        Active = false;
    }
}
