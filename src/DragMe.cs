/*
 * While the object is dragged, a copy of it follows the pointer and the original stays where it
 * is. OnBeginDrag builds the copy, OnDrag moves it and OnEndDrag destroys it, so all three share
 * _Clone and rely on that call order.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragMe : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler 
{
	#region Private Member Variables

	GameObject _Clone;

	#endregion Private Member Variables

    #region IBeginDragHandler

    public void OnBeginDrag( PointerEventData data )
    {
		_Clone = GameObject.Instantiate( gameObject );
		_Clone.transform.parent = Game.Instance.MainCanvas.transform;
		_Clone.transform.SetAsFirstSibling();
		// Removing the LayoutElement and forcing a 200 by 200 size at unit scale with a centred
		// pivot makes the copy look the same whatever layout it was cloned from.
		Destroy( _Clone.GetComponent<UnityEngine.UI.LayoutElement>() );
		_Clone.GetComponent<RectTransform>().sizeDelta = new Vector2( 200, 200 );
		_Clone.GetComponent<RectTransform>().localScale = new Vector3( 1, 1, 1 );
		_Clone.GetComponent<RectTransform>().anchoredPosition = new Vector2( 0.5f, 0.5f );
		_Clone.GetComponent<RectTransform>().pivot = new Vector2( 0.5f, 0.5f );
    }

    #endregion IBeginDragHandler

    #region IEndDragHandler

    public void OnEndDrag( PointerEventData data )
    {
		Destroy( _Clone );
    }

    #endregion IEndDragHandler

    #region IDragHandler

    public void OnDrag( PointerEventData data )
    {	
		var r = _Clone.GetComponent<RectTransform>();
		
        Vector3 globalMousePos;
		
        // If the pointer can't be projected onto the copy's plane, the copy keeps its last
        // position.
        if( RectTransformUtility.ScreenPointToWorldPointInRectangle( r, data.position, data.pressEventCamera, out globalMousePos ) )
        {
            r.position = globalMousePos;
        }
    }
	
    #endregion IDragHandler
}
