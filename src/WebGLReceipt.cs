/*
 * Plain data holder for a receipt's transaction id and product id.
 */
using System.Xml.Serialization;
using UnityEngine;

public class WebGLReceipt
{
	public string transactionId;
	public string product_id;
}
