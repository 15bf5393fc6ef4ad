/*
 * Writes one PNG per FeederCard, one card per frame. Update assigns the current card to the UI.
 * LateUpdate then renders the camera, saves the image and advances curr_card, so both methods
 * check the same index. A negative MaxNumber means no limit.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;

public class RenderFeederCardImages : MonoBehaviour
{

	public FeederCardButton CardUI;
	public int resWidth = 600; 
	public int resHeight = 800;
	private int curr_card = 0;
	public int MaxNumber;
	public string OutputPath;

	public Camera cam;

	List<FeederCard> Cards;

	void Start()
	{
		Cards = ConfigResourceManager.Instance.GetResources<FeederCard>();
	}

	void Update()
	{
		if(curr_card < Cards.Count)
		{
			if(curr_card < MaxNumber || MaxNumber < 0)
			{
				FeederCard c = Cards[curr_card];
				GameObject GO = GameObject.Instantiate(c.gameObject);
				FeederCard card = GO.GetComponent<FeederCard>();
				CardUI.Card = card;
				Destroy(GO);
				APPDebug.Log("Rendering " + c.cardName);

			}
		}
	}

	void LateUpdate() {

		if(curr_card < Cards.Count)
		{
			if(curr_card < MaxNumber || MaxNumber < 0)
			{
				RenderTexture rt = new RenderTexture(resWidth, resHeight, 24);
				cam.targetTexture = rt;
				Texture2D screenShot = new Texture2D(resWidth, resHeight, TextureFormat.ARGB32, false);
				cam.Render();
				// ReadPixels reads from the active RenderTexture, so rt must be active before the
				// read.
				RenderTexture.active = rt;
				screenShot.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
				cam.targetTexture = null;
				RenderTexture.active = null;
				Destroy(rt);
				byte[] bytes = screenShot.EncodeToPNG();
				// By default, files go two directories above the data folder unless OutputPath is
				// set.
				string location = Application.dataPath + "/../..";
				if(OutputPath != string.Empty)
				{
					location = OutputPath;
				}
				// A card with rarity value 2 and localised name "Foo" gives "location/2_Foo.png".
				string filename = string.Format("{0}/{1}_{2}.png", location, (int)Cards[curr_card].rarity, Cards[curr_card].cardName.Localise());
				File.WriteAllBytes(filename, bytes);
				APPDebug.Log(string.Format("Took screenshot to: {0}", filename));
				curr_card++;
			}
		}
	}
}
