/*
 * Fills guild UI fields from a Guild and attaches a crest. Setting Guild stores it, fills the
 * fields, then calls the virtual Refresh for subclasses. Reading Guild returns the controller's
 * player guild instead when the ids match.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GuildInfoBase : MonoBehaviour {

    public GameObject crestContainer;
    public GuildCrest crest;
    public Text title;
    public Text motto;
    public Text language;
    public TextMeshProUGUI accessType;
    public TextMeshProUGUI capacity;
    public TextMeshProUGUI minFameLevel;
    public TextMeshProUGUI trophies;
	
    protected Guild guild;
    public Guild Guild {
        get {
            // Matching is by id only; without a controller or player guild the stored guild is
            // used.
            if (guild != null && Singleton<GuildController>.Instance && Singleton<GuildController>.Instance.PlayerGuild != null &&
                Singleton<GuildController>.Instance.PlayerGuild.id == guild.id) {
                return Singleton<GuildController>.Instance.PlayerGuild;
            }
            return guild;
        } set {
            guild = value;
            RefreshUIElements();
            Refresh();
        }
    }
    protected void RefreshUIElements() {
        var guild = Guild;
        if (guild != null) {
            title.text = guild.name;
            if (motto) motto.text = guild.motto;
            // The stored level is shown one higher, so 4 displays as "5+".
            if (minFameLevel) minFameLevel.text = string.Format("{0}+", guild.minFameLevel + 1);
            if (capacity) {
                var memberCount = guild.GetMemberCount();
                // Members over maximumSize, so 12 and 50 give "12/50".
                capacity.text = string.Format("{0}/{1}", memberCount, Singleton<GuildController>.Instance.maximumSize);
            }
            if (language) {
                language.text = Singleton<LocalisationManager>.Instance.LanguageInEnglishToLanguageInLocal(guild.language);
            }
            if (accessType) {
                accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", guild.accessType.ToString().ToUpper()).Localise();
            }
            if (trophies) {
                trophies.text = guild.arenaScore.ToString();
            }

            // An existing child crest is reused; otherwise a prefab copy is parented without
            // keeping world position, taking the container's local layout.
            crest = crestContainer.GetComponentInChildren<GuildCrest>();
            if (crest == null) {
                var prefab = Instantiate(Singleton<GuildUI>.Instance.guildCrestPrefab);
                prefab.transform.SetParent(crestContainer.transform, false);
                crest = prefab.GetComponent<GuildCrest>();
            } 
            crest.Guild = guild;
        }
    }
    protected virtual void Refresh() {}
}
