using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using AdvancedInspector;

#if UNITY_EDITOR
using UnityEditor;
#endif

#pragma warning disable 0660, 0661
[AdvancedInspector(InspectDefaultItems = true)]
public class LocalisationManager : Singleton<LocalisationManager>
{
	[System.Serializable]
	public class LocalisationPackageInfo 
	{
		public string language;
		public string languageString;
		public OnDemandGameObject package;
	}
	
	[System.Serializable]
	public class FontBuildInfo 
	{
		public string name;
		public List<LocalisationPackage> packages;
		public Font font;
		public TextMeshProFont textMeshProFont;
		public List<Material> outlines;
		public int atlasSizeH;
		public int atlasSizeV;
		public override string ToString() {
			return name;
		}
		
		public string GetCharacters() {        
			HashSet<char> unique_chars = new HashSet<char>();

			foreach (LocalisationPackage package in packages) {
				foreach (string str in package.lookUp.Keys) {
					for (int i = 0; i < package.lookUp[str].Length; ++i) {
						unique_chars.Add(package.lookUp[str][i]);
					}
				}        
				for (int i = 0; i < package.extraCharacters.Length; ++i) {
					unique_chars.Add(package.extraCharacters[i]);
				}
			}        

			string chars_string = string.Empty;
			foreach (char str in unique_chars) {
				chars_string += str;
			}
			return chars_string;
		}
	}
	
	public string sheetName;
	public List<LocalisationPackageInfo> packageInfos;
	public List<FontBuildInfo> fontBuildInfo;
	
	public LocalisationPackage ActivePackage { get; private set; }
	public bool Ready 				 { get; private set; }
	public bool SwitchingLanguage    { get; private set; }
	public string RequestedLanguage  { get; set; }
	
	public string ActiveLanguage { get { 
		if (ActivePackage == null) 
			return RequestedLanguage;
		else
			return ActivePackage.language;
	} }
	
	public IEnumerator SetLanguage(string language) {
		RequestedLanguage = language;
		ConnectingUI.Instance.Push ();
		bool refresh = false;
		if (ActivePackage != null) {
			if (language == ActivePackage.language) {
				ConnectingUI.Instance.Pop ();
				yield break;
			} else {
				refresh = true;
			}
		}

		SwitchingLanguage = true;
		LocalisationPackageInfo info = packageInfos.Find (x => { return x.language == language; });
		
		//NOTE Fall Back to English
		if (info == null) {
			info = packageInfos.Find (x => { return x.language == SystemLanguage.English.ToString(); });
		}
		
		if (info == null) {
			APPDebug.LogError ("Could not find any language package. Not even English!!!!");
		} else {
			yield return info.package.Load (this);
			APPDebug.Log ("Our language package is: " + info.language);
			GameObject go = Instantiate (info.package.GetReference ());
			go.transform.SetParent (transform);
			LocalisationPackage package = go.GetComponent<LocalisationPackage> ();
			yield return package.LoadResources ();

			yield return new WaitForEndOfFrame();
			if (ActivePackage != null) {
				Destroy (ActivePackage.gameObject);
			}
			ActivePackage = package;
		}
		SwitchingLanguage = false;
		if (refresh) {
			List<TextTag> tags = new List<TextTag> ();
			List<LocalisationFontSwitcher> font_switchers = new List<LocalisationFontSwitcher> ();
			if (FrontEnd.Instance != null && FrontEnd.Instance.FrontEndCanvas != null) {
				tags.AddRange(FrontEnd.Instance.FrontEndCanvas.GetComponentsInChildren<TextTag> (true));
				font_switchers.AddRange(FrontEnd.Instance.FrontEndCanvas.GetComponentsInChildren<LocalisationFontSwitcher> (true));
			}
			if (WorldMap.Instance != null && WorldMap.Instance.Canvas != null) {
				tags.AddRange(WorldMap.Instance.Canvas.GetComponentsInChildren<TextTag> (true));
				font_switchers.AddRange(WorldMap.Instance.Canvas.GetComponentsInChildren<LocalisationFontSwitcher> (true));
			}

			foreach (TextTag tag in tags) {
				tag.LocaliseTag ();
			}
			foreach (LocalisationFontSwitcher font_switcher in font_switchers) {
				font_switcher.OnLanguageChanged ();
			}
		}
        ConnectingUI.Instance.Pop();
	}
	
	// Use this for initialization
	protected override void Awake () {
		Ready = false;
		SwitchingLanguage = false;
		RequestedLanguage = SystemLanguage.English.ToString();
		if (PlayerPrefs.HasKey("language")) {
			RequestedLanguage = PlayerPrefs.GetString("language");
		} else {
			RequestedLanguage = GetApplicationLanguage();
		}
		base.Awake();
	}
	
    private static string GetApplicationLanguage()
    {
        var systemLanguage = Application.systemLanguage;
        if (systemLanguage == SystemLanguage.Portuguese)
            return "Brazilian Portuguese";
        if (systemLanguage == SystemLanguage.Chinese)
            return "TraditionalChinese";
        if (systemLanguage == SystemLanguage.ChineseSimplified)
            return "SimplifiedChinese";
        if (systemLanguage == SystemLanguage.ChineseTraditional)
            return "TraditionalChinese";
        return systemLanguage.ToString();
    }
	
	public string LanguageInLocalToLanguageInEnglish (string language_string) {
		foreach (var pack in Instance.packageInfos) {
			if (pack.languageString == language_string) {
				return pack.language;
			}
		}
		
		return string.Empty;
	}
	
	public string LanguageInEnglishToLanguageInLocal (string language) {
		foreach (var pack in Instance.packageInfos) {
			if (pack.language == language) {
				return pack.languageString;
			}
		}
		
		return string.Empty;
	}
	
	public IEnumerator Initialise () {
		if (PlayerPrefs.HasKey("language")) {
			yield return SetLanguage(PlayerPrefs.GetString("language"));
		} else {
            yield return SetLanguage(GetApplicationLanguage());
		}

		Ready = ActivePackage != null;
	}
	
	private Dictionary<string, Dictionary<string, string>> hardcoded = new Dictionary<string, Dictionary<string, string>> () {
		{"English", new Dictionary<string, string> () {
            { "FE_LOADING", "Loading..." },
            { "FE_DOWNLOADING_SHORT", "Downloading" },
            { "FE_CONNECTING", "Connecting..." },
            { "SESSION_CANNOT_CONNECT", "The game is failing to contact the servers - please check your settings and try again." },
            { "FE_RETRY", "Retry" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", 
				"The servers are currently undergoing maintenance. Please check again later, and thank you for your patience!" },
            { "FE_DOWNLOADING", "Downloading Content" },
            { "SESSION_DOWNLOAD_FAILED", 
				"The game is failing to download extra content - please check your " +
				"connection and that you have enough free space on your device." },
			{ "FE_OK", "OK" },
            {
                "SESSION_FORCE_UPGRADE",
                "You need to get the latest version of BattleHand in order to carry on playing!\n" +
                "\n" +
                "Please refresh your browser in order to do so."
            },
		} },

        {"French", new Dictionary<string, string> () {
            { "FE_LOADING", "Chargement..." },
            { "FE_DOWNLOADING_SHORT", "Téléchargement" },
            { "FE_CONNECTING", "Connexion..." },
            { "SESSION_CANNOT_CONNECT", "Le jeu ne parvient pas à contacter les serveurs. Veuillez vérifier vos paramètres et réessayez." },
            { "FE_RETRY", "Réessayer" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Les serveurs sont actuellement en maintenance. Veuillez revenir ultérieurement\u00A0: merci de votre patience\u00A0!" },
            { "FE_DOWNLOADING", "Téléchargement du contenu" },
            { "SESSION_DOWNLOAD_FAILED", "Le jeu n'arrive pas à télécharger du contenu supplémentaire : veuillez vérifier que vous êtes connecté et que vous avez assez d'espace disponible sur votre appareil." },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Vous devez obtenir la dernière version de BattleHand afin de continuer à jouer ! \n\nPour ce faire, merci d'actualiser votre navigateur." },
		} },

        { "German", new Dictionary<string, string> () {
            { "FE_LOADING", "Lädt\u00A0..." },
            { "FE_DOWNLOADING_SHORT", "Lädt herunter\u00A0..." },
            { "FE_CONNECTING", "Verbinde\u00A0..." },
            { "SESSION_CANNOT_CONNECT", "Kontaktaufnahme mit den Spielservern fehlgeschlagen. Bitte überprüfe deine Einstellungen und versuche es erneut." },
            { "FE_RETRY", "Erneut versuchen" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Die Server werden aktuell gewartet. Bitte schau später noch mal vorbei. Danke für deine Geduld!" },
            { "FE_DOWNLOADING", "Inhalt wird heruntergeladen" },
            { "SESSION_DOWNLOAD_FAILED", "Das Spiel konnte zusätzliche Inhalte nicht herunterladen – bitte überprüfe deine Internetverbindung und stelle sicher, dass du ausreichend freien Speicherplatz auf deinem Gerät hast." },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Du benötigst die neueste Version von BattleHand, um weiterzuspielen! \n\nAktualisiere dazu bitte deinen Browser." },
		} },
            
        { "Italian", new Dictionary<string, string> () {
            { "FE_LOADING", "Caricamento..." },
            { "FE_DOWNLOADING_SHORT", "Scaricamento in corso" },
            { "FE_CONNECTING", "In collegamento..." },
            { "SESSION_CANNOT_CONNECT", "Impossibile contattare i server. Controlla le impostazioni e riprova." },
            { "FE_RETRY", "Riprova" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "I server sono attualmente in fase di manutenzione. Riprova più tardi e grazie per la pazienza dimostrata!" },
            { "FE_DOWNLOADING", "Scaricamento contenuti" },
            { "SESSION_DOWNLOAD_FAILED", "Impossibile scaricare il contenuto aggiuntivo. Controlla la tua connessione e assicurati di avere abbastanza spazio libero sul tuo dispositivo." },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Hai bisogno dell’ultima versione di BattleHand per continuare a giocare! \n\nAggiorna il tuo browser per procedere." },
        } },

        { "Brazilian Portuguese", new Dictionary<string, string> () {
            { "FE_LOADING", "Carregando..." },
            { "FE_DOWNLOADING_SHORT", "Baixando" },
            { "FE_CONNECTING", "Conectando..." },
            { "SESSION_CANNOT_CONNECT", "O jogo está falhando ao entrar em contato com os servidores - verifique seus ajustes e tente novamente." },
            { "FE_RETRY", "Tentar novamente" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Os servidores estão passando por manutenção no momento. Verifique novamente mais tarde e obrigado pela paciência!" },
            { "FE_DOWNLOADING", "Baixando conteúdo" },
            { "SESSION_DOWNLOAD_FAILED", "Falha do jogo ao baixar o conteúdo extra — verifique sua conexão e se há espaço livre suficiente no seu dispositivo." },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Você precisa obter a versão mais recente de BattleHand para continuar jogando! \n\nPor favor atualize o seu navegador para o fazer." },
        } },

        { "Japanese", new Dictionary<string, string> () {
            { "FE_LOADING", "読み込み中…" },
            { "FE_DOWNLOADING_SHORT", "ダウンロード中" },
            { "FE_CONNECTING", "接続中…" },
            { "SESSION_CANNOT_CONNECT", "サーバーに接続することができません。設定をご確認のうえ、もう一度お試しください。" },
            { "FE_RETRY", "リトライ" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "サーバーは現在メンテナンス中です。申し訳ありませんが、しばらく経ってからアクセスしてください。" },
            { "FE_DOWNLOADING", "ダウンロード中" },
            { "SESSION_DOWNLOAD_FAILED", "追加のコンテンツをダウンロードできません。インターネット接続と、ご利用のデバイスに十分な空き容量があることをお確かめください。" },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "プレイを続けるには『BattleHand』の最新バージョンを入手する必要があります！\n\nブラウザを更新してください。" },
        } },

        { "Korean", new Dictionary<string, string> () {
            { "FE_LOADING", "불러오는 중..." },
            { "FE_DOWNLOADING_SHORT", "다운로드 중" },
            { "FE_CONNECTING", "연결 중..." },
            { "SESSION_CANNOT_CONNECT", "게임과 서버를 연결하지 못했습니다. 설정을 확인하고 다시 시도해주세요." },
            { "FE_RETRY", "재시도" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "현재 서버 점검 중입니다. 나중에 다시 확인해 주세요. 양해해주셔서 감사합니다!" },
            { "FE_DOWNLOADING", "콘텐츠 다운로드 중" },
            { "SESSION_DOWNLOAD_FAILED", "게임의 추가 콘텐츠를 다운로드하지 못했습니다. 인터넷 연결 여부와 기기의 여유 공간을 확인해 주세요." },
			{ "FE_OK", "확인" },
            { "SESSION_FORCE_UPGRADE", "계속 플레이하려면 BattleHand 최신 버전이 필요합니다!\n\n브라우저를 새로 고침하여 최신 버전으로 업그레이드하세요." },
        } },

        { "Russian", new Dictionary<string, string> () {
            { "FE_LOADING", "Загрузка..." },
            { "FE_DOWNLOADING_SHORT", "Загрузка..." },
            { "FE_CONNECTING", "Соединение…" },
            { "SESSION_CANNOT_CONNECT", "Игре не удается связаться с серверами — проверь свои настройки и попробуй снова." },
            { "FE_RETRY", "Попробовать снова" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "В данный момент на серверах проводятся профилактические работы. Вернись попозже. Благодарим за терпение!" },
            { "FE_DOWNLOADING", "Загрузка контента" },
            { "SESSION_DOWNLOAD_FAILED", "Ошибка загрузки дополнительного содержимого игры. Убедись, что твое устройство подключено к Интернету и на нем есть достаточно свободного места." },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Чтобы продолжить игру, необходимо получить самую последнюю версию BattleHand! \n\nДля этого необходимо обновить окно браузера." },
        } },

        { "SimplifiedChinese", new Dictionary<string, string> () {
            { "FE_LOADING", "载入中" },
            { "FE_DOWNLOADING_SHORT", "下载中" },
            { "FE_CONNECTING", "服务器联机中…" },
            { "SESSION_CANNOT_CONNECT", "游戏无法连接服务器－请检查网络设置并再试一次。" },
            { "FE_RETRY", "重试" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "服务器正在维护中。请稍后再查看，感谢您的耐心等候！" },
            { "FE_DOWNLOADING", "载入内容" },
            { "SESSION_DOWNLOAD_FAILED", "您无法下载游戏额外内容--请检查您的联机，并确保您的装置有足够可用空间。" },
            { "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "你需要获得最新版的战斗手牌才能进行游戏！\n\n请刷新你的浏览器以更新。" },
        } },
            
            { "Spanish", new Dictionary<string, string> () {
            { "FE_LOADING", "Cargando..." },
            { "FE_DOWNLOADING_SHORT", "Descargando..." },
            { "FE_CONNECTING", "Conectando..." },
            { "SESSION_CANNOT_CONNECT", "El juego no consigue establecer contacto con los servidores. Comprueba los ajustes e inténtalo de nuevo." },
            { "FE_RETRY", "Reintentar" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Los servidores se encuentran en fase de mantenimiento. Inténtalo más tarde de nuevo, ¡y gracias por tu paciencia!" },
            { "FE_DOWNLOADING", "Descargando contenido" },
            { "SESSION_DOWNLOAD_FAILED", "El juego no puede descargar contenido extra. Comprueba tu conexión y revisa que tienes suficiente espacio libre en el dispositivo." },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "Si quieres seguir jugando, ¡tienes que conseguir la última versión de Battlehand! \n\nPara ello necesitas actualizar tu navegador." },
            } },

        { "TraditionalChinese", new Dictionary<string, string> () {
            { "FE_LOADING", "載入中" },
            { "FE_DOWNLOADING_SHORT", "下載中" },
            { "FE_CONNECTING", "伺服器連線中…" },
            { "SESSION_CANNOT_CONNECT", "遊戲無法連接伺服器－請檢查網路設置並再試一次。" },
            { "FE_RETRY", "重試" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "伺服器正在維護中。請稍後再查看，感謝您的耐心等候！" },
            { "FE_DOWNLOADING", "載入內容" },
            { "SESSION_DOWNLOAD_FAILED", "您無法下載遊戲額外內容--請檢查您的連線，並確保您的裝置有足夠可用空間。" },
			{ "FE_OK", "OK" },
            { "SESSION_FORCE_UPGRADE", "你需要獲得最新版的戰鬥手牌才能進行遊戲！\n\n請重整你的瀏覽器以更新。" },
        } },

        { "Turkish", new Dictionary<string, string> () {
            { "FE_LOADING", "Yükleniyor..." },
            { "FE_DOWNLOADING_SHORT", "İndiriliyor" },
            { "FE_CONNECTING", "Bağlanılıyor..." },
            { "SESSION_CANNOT_CONNECT", "Oyun sunuculara bağlanamıyor, lütfen ayarlarını kontrol edip tekrar dene." },
            { "FE_RETRY", "Tekrar Dene" },
            { "UI_SERVERS_DOWN_FOR_MAINTENANCE", "Sunucular şu anda bakımda. Lütfen tekrar et, sabrettiğin için teşekkürler!" },
            { "FE_DOWNLOADING", "İçerik İndiriliyor" },
            { "SESSION_DOWNLOAD_FAILED", "Oyun, ekstra içeriği indiremiyor; lütfen bağlantını ve cihazında yeterli boş alan olup olmadığını kontrol et." },
			{ "FE_OK", "Tamam" },
            { "SESSION_FORCE_UPGRADE", "Oynamaya devam etmek için en güncel BattleHand sürümünü yüklemelisin! \n\nLütfen bunu yapabilmek için tarayıcını yenile." },
        } },
	};
	
	private string GetBasicLocalisation (string tag) {
		if (string.IsNullOrEmpty (RequestedLanguage)) {
			return tag;
		}
		
		if (hardcoded.ContainsKey(RequestedLanguage)  && hardcoded[RequestedLanguage].ContainsKey(tag)) {
			return hardcoded[RequestedLanguage][tag];
		}
		
		return tag;
	}
	
	public string GetLocalisedText (string tag) {
		if (!Ready) {
			return GetBasicLocalisation(tag);
		} 
		return ActivePackage.GetLocalisedText (tag);
	}

	public static LocalisationManager GetPrefab(){
		return null;
	}
}

[System.Serializable]
public class OnDemandMaterial : OnDemandReference<Material, Material> {
}

[System.Serializable]
public class OnDemandTextMeshProFont : OnDemandReference<TextMeshProFont, TextMeshProFont> {
}
