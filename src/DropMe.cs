/*
 * Dropping a dragged CardButton onto this object swaps the cards of the two buttons. Pointer enter
 * and exit do nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DropMe : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler 
{

	#region IDropHandler
	
	public void OnDrop( PointerEventData data )
	{
		if( data.pointerDrag != null && data.pointerDrag.GetComponent<CardButton>() != null )
		{
			// The dragged card is read first because the next line overwrites it. This object must
			// carry a CardButton of its own.
			var card =  data.pointerDrag.GetComponent<CardButton>().Card;

			data.pointerDrag.GetComponent<CardButton>().SetCard( GetComponent<CardButton>().Card );
            
			GetComponent<CardButton>().SetCard( card );
		}
	}
	
    #endregion IDropHandler
	
	#region IPointerEnterHandler
	
	public void OnPointerEnter( PointerEventData data )
	{
	}
	
	#endregion IPointerEnterHandler
	
	#region IPointerExitHandler
	
	public void OnPointerExit( PointerEventData data )
	{
	}
	
	#endregion IPointerExitHandler
}
