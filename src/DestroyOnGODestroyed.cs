/*
 * Each frame, once Target is destroyed or unset, finishes this object's card effect and destroys
 * the object; Targeting skips its own cleanup while this is present.
 */
using UnityEngine;

public class DestroyOnGODestroyed : MonoBehaviour
    {
        public GameObject Target;
        void Update()
        {
            if (Target == null)
            {
            CardEffectBase cardEffectBase = GetComponent<CardEffectBase>();
            if (cardEffectBase)
            {
                cardEffectBase.OnFinished();
            }

            Destroy(gameObject);
            }
        }
}
