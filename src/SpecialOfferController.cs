/*
 * Keeps at most one special-offer screen alive at a time. It builds that screen on the front-end
 * canvas from the offer's own prefab, or from a prefab chosen by wildcard count, and passes
 * activation and deactivation on to its SpecialOfferUI component. IsActive only reports whether
 * that screen instance exists.
 */
using UnityEngine;

public class SpecialOfferController : Singleton<SpecialOfferController>
{
    public GameObject NormalSpecialOfferPrefab;
    public GameObject OneWildcardSpecialOfferPrefab;
    public GameObject TwoWildcardsSpecialOfferPrefab;

    GameObject CurrentSpecialOfferUI;

    public bool IsActive()
    {
        return CurrentSpecialOfferUI != null;
    }

    public void Activate(SpecialOffer offer)
    {
        // A screen that already exists is reused as it is; only the offer handed to its
        // SpecialOfferUI changes.
        if (CurrentSpecialOfferUI == null)
        {
            if (offer.ui != null)
            {
                CurrentSpecialOfferUI = Instantiate(offer.ui);
            }
            else
            {
                // Two or more wildcards use the two-wildcard layout, exactly one uses the single
                // layout, and none uses the normal one; for example, a Count of 3 still gets the
                // two-slot prefab.
                if (offer.Wildcards.Count > 1)
                {
                    CurrentSpecialOfferUI = Instantiate(TwoWildcardsSpecialOfferPrefab);
                }
                else if (offer.Wildcards.Count > 0)
                {
                    CurrentSpecialOfferUI = Instantiate(OneWildcardSpecialOfferPrefab);
                }
                else
                {
                    CurrentSpecialOfferUI = Instantiate(NormalSpecialOfferPrefab);
                }
            }

            CurrentSpecialOfferUI.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
        }

        SpecialOfferUI specialOfferUI = CurrentSpecialOfferUI.GetComponent<SpecialOfferUI>();
        if (specialOfferUI)
        {
            specialOfferUI.Activate(offer);
        }
    }

    public void Deactivate()
    {
        // Must only run while IsActive is true. Clearing the field afterwards makes IsActive
        // false, so the next Activate builds a fresh screen.
        SpecialOfferUI specialOfferUI = CurrentSpecialOfferUI.GetComponent<SpecialOfferUI>();
        if (specialOfferUI)
        {
            specialOfferUI.Deactivate();
        }
        Destroy(CurrentSpecialOfferUI);
        CurrentSpecialOfferUI = null;
    }
}
