using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A prize wheel that spins up, keeps looping full turns until asked to stop, then eases to the
/// slice holding the chosen reward.
/// </summary>
public class SpinningWheel : MonoBehaviour
{
    public enum Status
    {
        Stopped,
        Starting,
        Spinning,
        Stopping
    }

    [HideInInspector]
    public List<RewardContainer> Rewards { get; set; }

    public List<GameObject> slices = new List<GameObject>();
    public AnimationCurve animationCurveStarting;
    public AnimationCurve animationCurveKeepSpinning;
    public AnimationCurve animationCurveStopping;
    public int startNumSpins;
    public int startTotalTime;
    public int continueNumSpins;
    public int continueTotalTime;
    public int stopNumSpins;
    public int stopTotalTime;

    private bool stopSpinning = false;
    private float anglePerItem;
    private List<string> prizes = new List<string>();
    private Status status = Status.Stopped;

    void Start()
    {
        stopSpinning = false;
        status = Status.Stopped;

        // With no slices this divides by zero and gives Infinity.
        anglePerItem = 360f / slices.Count;
    }

    public IEnumerator Populate()
    {
        if(Rewards != null)
        {
			prizes.Clear();

            // Reward i goes onto slice i, so there must be at least as many slices as rewards.
            for(int i = 0; i < Rewards.Count; i ++)
            {
                if(Rewards[i].type == RewardContainerType.OnDemandCard)
                {
                    // On-demand cards are loaded before their visual is built, so Populate has to
                    // be run as a coroutine.
                    yield return Rewards[i].onDemandCard.Load(this);
                }

                GameObject go = Rewards[i].CreateRewardGO(true);
                go.transform.SetParent(slices[i].transform, false);
                go.transform.localPosition = new Vector3(23.0f, 0.0f, 0.0f);
                go.transform.localEulerAngles = new Vector3(0.0f, 0.0f, 20.0f);
                go.transform.localScale = new Vector3(0.45f, 0.45f, 1.0f);


                RewardUI reward_ui = go.GetComponent<RewardUI>();
                if(reward_ui)
                {
					reward_ui.BG.gameObject.SetActive(false);
					reward_ui.quantity.gameObject.SetActive(false);
                }


                // prizes keeps reward ids in slice order so StopSpinning can turn an id into a
                // landing angle.
                prizes.Add(Rewards[i].Id);
            }

            // Resetting to 0 lines the slice angles up with the angles StopSpinning computes.
            transform.eulerAngles = new Vector3(0.0f, 0.0f, 0.0f);
        }
    }

    public void StartSpinning()
    {
        status = Status.Starting;
        stopSpinning = false;

        float angle = 360 * startNumSpins;

        transform.eulerAngles = new Vector3(0.0f, 0.0f, 0.0f);

        StartCoroutine(SpinTheWheel(startTotalTime, angle, animationCurveStarting));
    }

    public void KeepSpinning()
    {
        status = Status.Spinning;

        float angle = 360 * continueNumSpins;

        StartCoroutine(SpinTheWheel(continueTotalTime, angle, animationCurveKeepSpinning));
    }

    public IEnumerator StopSpinning(string reward_id, System.Action action)
    {
        // Set it to be stopping.
        stopSpinning = true;

        // First the predefine function for spinning the wheel is spinning.
        // We need to wait until it finishes and set to start or spinning later.
        // Otherwise we wouldn't know the status ahead without using a loop to check.
        int itemNumber = prizes.FindIndex(x => x == reward_id);
        // e.g. 8 slices (45° each), item 2 and 3 stop spins: 1080 + 270 = 1350°. An unknown id
        // gives -1 and one extra slice of turn.
        float angle = 360 * stopNumSpins + (360 - (itemNumber * anglePerItem));

        // Waits for the running spin segment to finish so the stop starts from its end angle.
        while (status == Status.Starting || status == Status.Spinning)
            yield return 0;

        status = Status.Stopping;

        // Now we know it's stopping!
        StartCoroutine(SpinTheWheel(stopTotalTime, angle, animationCurveStopping, action));
    }

    IEnumerator SpinTheWheel(float time, float maxAngle, AnimationCurve animationCurve, System.Action action = null)
    {
        float timer = 0.0f;
        float startAngle = transform.eulerAngles.z;
        // The angle is subtracted, so the wheel turns clockwise.
        maxAngle = startAngle - maxAngle;

        while (timer < time)
        {
            // Calculate the angle of the wheel.
            float angle = maxAngle * animationCurve.Evaluate(timer / time);

            // Rotate the wheel and pie pieces.
            transform.eulerAngles = new Vector3(0.0f, 0.0f, startAngle + angle);

            // Update the timer for the next lerp.
            timer += Time.deltaTime;

            // Tell Unity to wait for the next frame!
            yield return 0;
        }

        // Last frame.
        transform.eulerAngles = new Vector3(0.0f, 0.0f, maxAngle + startAngle);

        // Update status and check if starting, spinning or tyring to stop!
        switch (status)
        {
            case Status.Starting:
            case Status.Spinning:
                {
					if (stopSpinning)
					{
						// This segment stops here, and StopSpinning's wait loop then starts the
						// stopping segment.
						status = Status.Stopping;
					}
					else
					{
						// Keep spinning the wheel.
						KeepSpinning();
					}
					
                } break;
            case Status.Stopping:
                {
                    status = Status.Stopped;
                } break;
        }

        // At the end of the wheel movement we can call a user-defined action.
        if (action != null)
            action();
    }

    public bool IsSpinning()
    {
        return status != Status.Stopped;
    }
}
