/*
 * Runs a gem-to-gold exchange panel whose numbers all come from the GoldConversion singleton,
 * which holds used transactions, costs and the refresh timer. Button listeners hand work to that
 * singleton, and Update repaints the labels from it every frame. A StateMachine component on the
 * same object holds the panel state: the multi-use button moves it to "MultiUse", and Back either
 * closes the exchange from "Active" or sends "Back". Predicates registered in Start decide which
 * objects the ActivationController shows. OnConvert turns a finished conversion into one result
 * row per entry.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;

public class GoldConversionUI : MonoBehaviour
{
    public TextMeshProUGUI gemsCost;
    public TextMeshProUGUI goldResult;
    public Button useButton;
    public Button multiUseButton;
    public TextMeshProUGUI transactionsLeft;
    public TextMeshProUGUI transactionsReset;
    public Button backButton;
    public Button dimmerButton;

    public Transform resultContainer;

    public GameObject multiUseMessageBox;
    public TextMeshProUGUI multiUseTitle;
    public TextMeshProUGUI multiUseGemsCost;
    public TextMeshProUGUI multiUseGoldResult;
    public Button multiUseOkButton;
    public Button multiUseCancelButton;

    public GoldConversionResult resultPrefab;

    /// <summary>
    /// Predicates are registered in Start and re-evaluated through activation.Update(), which this
    /// class calls every frame and again on each state change.
    /// </summary>
    private ActivationController activation = new ActivationController();

    void Start()
    {
        // A single conversion is allowed only while used transactions are below maxTransactions.
        // For example, with maxTransactions 5 and Transactions 5 the message box branch runs
        // instead.
        useButton.onClick.AddListener(() =>
            {
                if(Singleton<GoldConversion>.Instance.Transactions < Singleton<GoldConversion>.Instance.maxTransactions)
                {
                    Singleton<GoldConversion>.Instance.SingleConvert();
                }
                else
                {
                    // Queues the no-transactions text with one localised OK button, plus a
                    // predicate that turns true once SecondsToRefresh reaches zero or below.
                    Singleton<MessageBoxManager>.Instance.Enqueue(
                                                                Singleton<GoldConversion>.Instance.NoTransactionLeft,
                                                                true,
                                                                new List<MessageBox.ButtonData>(){new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)},
                                                                () => Singleton<GoldConversion>.Instance.SecondsToRefresh <= 0,
                                                                null,
                                                                null);
                }
            });
        // Uses the same limit check as the single button, but success only moves the state machine
        // to "MultiUse". MultiConvert waits for the OK button shown in that state.
        multiUseButton.onClick.AddListener(() =>
            {
                if(Singleton<GoldConversion>.Instance.Transactions < Singleton<GoldConversion>.Instance.maxTransactions)
                {
                    GetComponent<StateMachine>().SendEvent("MultiUse");
                }
                else
                {
                    Singleton<MessageBoxManager>.Instance.Enqueue(
                                                                Singleton<GoldConversion>.Instance.NoTransactionLeft,
                                                                true,
                                                                new List<MessageBox.ButtonData>(){new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)},
                                                                () => Singleton<GoldConversion>.Instance.SecondsToRefresh <= 0,
                                                                null,
                                                                null);
                }
            });
        multiUseOkButton.onClick.AddListener(() =>
            {
                Singleton<GoldConversion>.Instance.MultiConvert();
            });
        // Cancel, back and dimmer all go through Back, so from "MultiUse" they return to the
        // previous state and only close the exchange from "Active".
        multiUseCancelButton.onClick.AddListener(() =>
            {
                Back();
            });
        backButton.onClick.AddListener(() =>
            {
                Back();
            });
        dimmerButton.onClick.AddListener(() =>
            {
                Back();
            });

        // The multi-use button shows only when more than one exchange is on offer, so a
        // MultiUseExchanges of 1 hides it. The confirmation box shows only while the state is
        // "MultiUse".
        activation.Add(
            multiUseButton.gameObject,
            () => Singleton<GoldConversion>.Instance.MultiUseExchanges > 1);
        activation.Add(
            multiUseMessageBox,
            () => GetComponent<StateMachine>().CurrentState == "MultiUse");
    }

    /// <summary>
    /// Closes the whole exchange only from "Active"; any other state, such as "MultiUse", gets a
    /// "Back" event instead.
    /// </summary>
    void Back()
    {
        if(GetComponent<StateMachine>().CurrentState == "Active")
        {
            Singleton<GoldConversion>.Instance.Close();
        }
        else
        {
            GetComponent<StateMachine>().SendEvent("Back");
        }
    }

    void Update()
    {
        activation.Update();

        gemsCost.text = Singleton<GoldConversion>.Instance.GemCostSingleUse.ToString();
        goldResult.text = Singleton<GoldConversion>.Instance.GoldReturnSingleUse.Key.ToString();
        // Shows remaining over maximum. For example, maxTransactions 10 with Transactions 3 prints
        // "7/10".
        transactionsLeft.text = string.Format("{0}/{1}", Singleton<GoldConversion>.Instance.maxTransactions - Singleton<GoldConversion>.Instance.Transactions, Singleton<GoldConversion>.Instance.maxTransactions);

        // A TimeSpan built from seconds and printed with the "c" format gives hh:mm:ss. For
        // example, 3725 seconds prints "01:02:05"; a full day or more adds a day prefix.
        System.TimeSpan t = new System.TimeSpan(0, 0, Singleton<GoldConversion>.Instance.SecondsToRefresh);
        transactionsReset.text = string.Format("{0:c}", t);
    }

    /// <summary>
    /// Each pair is shown as gold equal to Key times Value, with every row showing the same
    /// gem_cost. For example, (100, 3) shows 300 with an "x3" badge, while (100, 1) shows 100 and
    /// hides the badge. Rows are appended under resultContainer and never removed here.
    /// </summary>
    public void OnConvert(List<KeyValuePair<int, int>> result, int gem_cost)
    {
        foreach(KeyValuePair<int, int> kv in result)
        {
            GameObject g = Instantiate(resultPrefab.gameObject);
            // Passing false keeps the prefab's local layout relative to the container instead of
            // preserving its world position.
            g.transform.SetParent(resultContainer, false);

            g.GetComponent<GoldConversionResult>().gems.text = gem_cost.ToString();
            g.GetComponent<GoldConversionResult>().gold.text = (kv.Key * kv.Value).ToString();

            if(kv.Value > 1)
            {
                g.GetComponent<GoldConversionResult>().multiplier.text = string.Format(StringExtension.Localise("Multiplier x{0}", "GOLD_CONVERSION_MULTIPLIER"), kv.Value);
                g.GetComponent<GoldConversionResult>().multiplier.gameObject.SetActive(true);
            }
            else
            {
                g.GetComponent<GoldConversionResult>().multiplier.gameObject.SetActive(false);
            }

        }
    }

    /// <summary>
    /// Re-evaluates activation at once, so the confirmation box follows the new state without
    /// waiting for the next Update. On entering "MultiUse" it fills the box with the cost, minimum
    /// gold and exchange count read at that moment.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();
        if(change.To == "MultiUse")
        {
            multiUseGemsCost.text = Singleton<GoldConversion>.Instance.GemCostMultiUse.ToString();
            multiUseGoldResult.text = Singleton<GoldConversion>.Instance.MinGoldReturnMultiUse.ToString();
            multiUseTitle.text = string.Format(StringExtension.Localise("MULTI_USE_TIMES"), Singleton<GoldConversion>.Instance.MultiUseExchanges);
        }
    }
}
