/*
 * Displays one crafting material with its icon, quantities and slider, plus an info box whose
 * visibility follows showInfo through an activation controller. GetMore closes the arena screen if
 * it is open and hands the material to GoToRelevantDungeonUI.Open. The callback it passes sends
 * Back three times to EvolutionUI's state machine.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EvolutionMaterialUI : MonoBehaviour
{
    [SerializeField] public Slider slider;
    [SerializeField] public Image materialIcon;
    [SerializeField] public CraftingMaterial material;
    [SerializeField] public TextMeshProUGUI materialName;
    [SerializeField] public TextMeshProUGUI minQuantity;
    [SerializeField] public TextMeshProUGUI maxQuantity;
    [SerializeField] public TextMeshProUGUI ownQuantity;
    [SerializeField] public GameObject info;
    [SerializeField] public TextMeshProUGUI infoText;
    [SerializeField] public Button goButton;

    private bool showInfo = false;
    private ActivationController activation = new ActivationController();

    void Start()
    {
        activation.Add(info, () => showInfo, true);
    }
    void Update()
    {
		activation.Update();

        // Material image flickering workaround
        var streamer = materialIcon.GetComponent<SpriteStreamer>();
        // The icon image is re-enabled once its sprite streamer reports it is ready to display
        // while the image is not active.
        if ((streamer != null) && streamer.isReadyToDisplay && !materialIcon.IsActive())
        {
            materialIcon.enabled = true;
        }
	}

	public void ShowInfo()
    {
  
    }

    public void HideInfo()
    {
     
    }

    public void GetMore()
    {
        if (PitUI.IsActive())
        {
            Singleton<PitUI>.Instance.Deactivate();
        }

        GoToRelevantDungeonUI.Open(() => { EvolutionUI.Instance.GetComponent<StateMachine>().SendEvent("Back"); EvolutionUI.Instance.GetComponent<StateMachine>().SendEvent("Back"); EvolutionUI.Instance.GetComponent<StateMachine>().SendEvent("Back"); }, material);

    }
}
