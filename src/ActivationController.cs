/*
 * Pairs game objects with conditions and, on each Update call, shows or hides every registered
 * object to match its condition. Objects registered with hiding allowed go through their
 * UIShowHide component so they can show and hide through it, while the rest are switched active or
 * inactive directly. Add must run before Update acts on an object, and adding an object that is
 * already listed replaces its condition and flag rather than adding a second entry.
 */
using System.Collections.Generic;

public class ActivationController
{
    private class ActivationData
    {
        public System.Func<bool> activationFunc;
        public bool allowHiding;
        public UnityEngine.GameObject activationObject;

        public ActivationData(UnityEngine.GameObject go, System.Func<bool> f, bool allow_hiding)
        {
            activationObject = go;
            activationFunc = f;
            allowHiding = allow_hiding;
        }
    }

    private List<ActivationData> activation = new List<ActivationData>();

    public void Add(UnityEngine.GameObject g, System.Func<bool> f, bool allow_hiding = false) {
        bool found = false;
        for (int i = 0; i < activation.Count; i++) {
            if (activation[i].activationObject == g) {
                activation[i].activationFunc = f;
                activation[i].allowHiding = allow_hiding;
                found = true;
            }
        }

        if (!found)
            activation.Add(new ActivationData(g, f, allow_hiding));

        // Setting the UIShowHide starting state from the condition at registration makes the
        // component begin in the state the condition currently calls for.
        if (allow_hiding) {
            UIShowHide ush = g.GetComponent<UIShowHide>();
            if (ush)
                ush.InitialState = f() ? UIShowHide.EState.Showing : UIShowHide.EState.Hidden;
        }
    }

    public void Update() {
        for (int i = 0; i < activation.Count; i++) {
            ActivationData data = activation[i];
            UnityEngine.GameObject go = data.activationObject;

            if (go == null)
                continue;

            if (data.activationFunc()) {
                if (data.allowHiding) {
                    UIShowHide ush = go.GetComponent<UIShowHide>();
                    if (ush) {
                        if (!go.activeSelf)
                            go.SetActive(true);

                        if (ush.GetState() == UIShowHide.EState.Hidden)
                            ush.Show();
                    }
                } else {
                    go.SetActive(true);
                }
            } else if (data.allowHiding) {
                UIShowHide ush = go.GetComponent<UIShowHide>();
                if (ush) {
                    // A hiding object first gets Hide while it is Showing; only when it reports
                    // Hidden is it deactivated, so deactivation waits for a later Update after the
                    // hide.
                    if (ush.GetState() == UIShowHide.EState.Showing)
                        ush.Hide();
                    else if (ush.GetState() == UIShowHide.EState.Hidden && go.activeSelf)
                        go.SetActive(false);
                }
            } else {
                go.SetActive(false);
            }
        }
    }
}
