/*
 * Makes every child Button, including inactive ones, start the assigned store item's content UI
 * coroutine when clicked.
 */
using UnityEngine;
using UnityEngine.UI;
 
public class HeroPackButton : StoreItemUI 
{
    public override StoreItem StoreItem {
        set
        {
            base.StoreItem = value;
            
            foreach(Button b in GetComponentsInChildren<Button>(true))
            {
                b.onClick.AddListener(() => {
                    StartCoroutine(storeItem.InstantiateContentUI());
                });
            }
        }
        
    }
}
