/*
 * Singleton that owns the list of mail messages. Its config stores the messages as a list of
 * strings produced by ConfigBase.Save. LoadConfig turns those strings back into MailMessage
 * objects with ConfigBase.Load.
 */
using System.Collections.Generic;
using UnityEngine;

public class MailMan : Singleton<MailMan>, IConfigResource
{

    public List<MailMessage> messages;

    #region IConfigResource implementation

    public void GetConfig(ref ConfigBase o) {
        o = new MailManConfig();
        var data = o as MailManConfig;

        data.messages = ConfigBase.Save(messages);
    }

    public void LoadConfig(object o) {
        var data = o as MailManConfig;

        // Replaces the whole list with the loaded one rather than merging into it.
        messages = ConfigBase.Load<MailMessage>(data.messages);
    }
    #endregion

    #region IConfigManager implementation

    public string Id { get { return this.configId == null ? null : this.configId.Value; } }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// Editor Reset callback, so a newly added component receives a fresh id.
    /// </summary>
    private void Reset()
    {
        this.ResetId();
    }

    #endregion

    private class MailManConfig : ConfigBase
    {
        public List<string> messages = new List<string>();
    }

    [SerializeField]
    private ConfigId configId;
}
