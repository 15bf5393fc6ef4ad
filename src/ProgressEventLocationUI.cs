/*
 * Extends the progress event popup for location events with effects on the map. On activation it
 * drops a god-ray object onto the location and adds a pulse; when the dungeon list is not open, it
 * also zooms to the location and shows paths. On deactivation it notifies onboarding, removes the
 * pulse, chooses how to leave the zoomed view, and lifts and destroys the ray.
 */
using UnityEngine;

public class ProgressEventLocationUI : ProgressEventUI {
    public GameObject GodRayPrefab;
    GameObject GodRay;

    public override void OnActivate() {
        if(GodRayPrefab != null) {
            ProgressEvents.ProgressEventLocation ev = ProgressEvent as ProgressEvents.ProgressEventLocation;
            if(ev != null) {
                GodRay = GameObject.Instantiate(GodRayPrefab);
                // The ray starts 9 units above the location and eases down onto it over one
                // second.
                GodRay.transform.position = ev.locationObject.transform.position + new Vector3(0, 9, 0);
                iTween.MoveTo(GodRay, iTween.Hash("position", ev.locationObject.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));
                AddPulse(ev.locationObject);
                // Camera and path changes happen only while the dungeons UI is Inactive.
                if(Singleton<FrontEnd>.Instance.dungeonsUI.GetComponent<StateMachine>().CurrentState == "Inactive") {
                    var mapLocation = ev.locationObject.GetComponent<LocationBase>();
                    if(mapLocation) {
                        mapLocation.ZoomIn();
                    }
                    var locationDungeonSequence = ev.locationObject.GetComponent<DungeonSequenceLocation>();
                    if(locationDungeonSequence) {
                        locationDungeonSequence.ShowPath(0);
                        // The loop stops one short of the end so that i + 1 stays in range. The
                        // next location's path is shown with 2, and the last location has no
                        // successor to show.
                        for(int i = 0; i < Singleton<WorldMap>.Instance.dungeonSequenceLocations.Count - 1; i++) {
                            if(Singleton<WorldMap>.Instance.dungeonSequenceLocations[i] == locationDungeonSequence) {
                                Singleton<WorldMap>.Instance.dungeonSequenceLocations[i + 1].ShowPath(2);
                                break;
                            }
                        }
                    }
                }
            }
        }

    }

    public override void OnDeactivate() {
        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("LocationProgressEventDismiss");
        ProgressEvents.ProgressEventLocation ev = ProgressEvent as ProgressEvents.ProgressEventLocation;
        if(ev != null) {
            RemovePulse(ev.locationObject);
            if(Singleton<FrontEnd>.Instance.dungeonsUI.GetComponent<StateMachine>().CurrentState == "Inactive") {
                // A MapLocation takes priority, and the DungeonSequenceLocation branch runs only
                // when there is none.
                MapLocation mapLocation = ev.locationObject.GetComponent<MapLocation>();
                DungeonSequenceLocation locationDungeonSequence = ev.locationObject.GetComponent<DungeonSequenceLocation>();
                if(mapLocation) {
                    mapLocation.ZoomOut(false);
                }
                else if(locationDungeonSequence) {
                    bool newDungeon = false;
                    // If any open sequence has not been introduced yet, the map zooms out;
                    // otherwise the location's OnClick runs with false.
                    foreach(DungeonSequence sequence in Singleton<DungeonManager>.Instance.OpenDungeonSequences) {
                        if(!Singleton<Session>.Instance.Player.IntroducedLocations.Contains(sequence.Id)) {
                            newDungeon = true;
                        }
                    }
                    if(newDungeon) {
                        locationDungeonSequence.ZoomOut(false);
                    }
                    else {
                        locationDungeonSequence.OnClick(false);
                    }
                }
            }
        }
        if(GodRay) {
            // The ray rises 9 units over half a second and is destroyed after one second, once
            // that tween has finished.
            iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0, 9, 0), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
            Destroy(GodRay, 1f);
        }
    }

    protected void AddPulse(GameObject go) {
        UIPulse p = go.GetComponent<UIPulse>();
        // A pulse is added only when none exists, so repeated calls don't stack components.
        if(p == null) {
            p = go.AddComponent<UIPulse>();
        }
    }

    protected void RemovePulse(GameObject go) {
        UIPulse p = go.GetComponent<UIPulse>();
        if(p != null) {
            p.Remove();
        }
    }
}
