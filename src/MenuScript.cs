/*
 * Settings menu that shows the player ID and version and keeps the music, SFX and color-blind
 * toggles in step with UIManager. Awake caches each toggle's ToggleButtonScript and wires its
 * listener. Start and OnEnable copy UIManager's current state into the toggles. A change by the
 * player updates UIManager, writes a 1/0 flag into the "Options" collection, saves locally and
 * then to PlayFab, logs analytics and animates the button.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class MenuScript : MonoBehaviour
{
    public Text versionText;
    public Text userIDText;

    public Toggle musicToggle;
    public Toggle sfxToggle;
    public Toggle colorBlindToggle;
    public UIManager uiManager;

    private ToggleButtonScript musicToggleScript;
    private ToggleButtonScript sfxToggleScript;
    private ToggleButtonScript colorBlindToggleScript;

    /// <summary>
    /// Caches the button scripts before Start and OnEnable call the Update methods, which use them.
    /// </summary>
    void Awake()
    {
        this.musicToggleScript = musicToggle.GetComponent<ToggleButtonScript>();
        this.sfxToggleScript = sfxToggle.GetComponent<ToggleButtonScript>();
        this.colorBlindToggleScript = colorBlindToggle.GetComponent<ToggleButtonScript>();

        MusicToggleSetup(musicToggle);
        SFXToggleSetup(sfxToggle);
        ColorBlindToggleSetup(colorBlindToggle);
    }

    void Start()
    {
        // The PlayFab ID is preferred and UserID is the fallback. With neither key saved, the
        // label keeps its existing text.
        if (MyPlayerPrefs.HasKey("PlayFabID"))
        {
            this.userIDText.text = "player ID: " + MyPlayerPrefs.GetString("PlayFabID");
        }
        else if (MyPlayerPrefs.HasKey("UserID"))
        {
            this.userIDText.text = "player ID: " + MyPlayerPrefs.GetString("UserID");
        }

        // The version label is set only when a "BundleVersion" key is saved.
        if (MyPlayerPrefs.HasKey("BundleVersion"))
        {
            this.versionText.text = "version: " + MyPlayerPrefs.GetString("BundleVersion");
        }

        //set up toggles on start
        UpdateMusicToggle();
        UpdateSFXToggle();
        UpdateColorBlindToggle();
    }

    /// <summary>
    /// Refreshes the ID only from PlayFabID and ignores UserID, so a menu that is shown again picks
    /// up an ID obtained after Start.
    /// </summary>
    void OnEnable() {
        if (MyPlayerPrefs.HasKey("PlayFabID")) {
            this.userIDText.text = "player ID: " + MyPlayerPrefs.GetString("PlayFabID");
        }

        //set up toggles on enable
        UpdateMusicToggle();
        UpdateSFXToggle();
        UpdateColorBlindToggle();
    }

    public void MusicToggleSetup(Toggle toggle) {
        // Removing all listeners first keeps repeated setup calls from stacking duplicate
        // handlers. The handler reads toggle.isOn and not the callback argument.
        toggle.onValueChanged.RemoveAllListeners();
        toggle.onValueChanged.AddListener(delegate (bool b) {
            ToggleMusic(toggle.isOn);
        });
    }
    public void SFXToggleSetup(Toggle toggle) {
        toggle.onValueChanged.RemoveAllListeners();
        toggle.onValueChanged.AddListener(delegate (bool b) {
            ToggleSFX(toggle.isOn);
        });
    }
    public void ColorBlindToggleSetup(Toggle toggle) {
        toggle.onValueChanged.RemoveAllListeners();
        toggle.onValueChanged.AddListener(delegate (bool b) {
            ToggleColorBlindMode(toggle.isOn);
        });
    }

    public void UpdateMusicToggle() {

        // The music state comes from the audio source's mute flag, while SFX and color-blind mode
        // come from booleans on UIManager.
        if (uiManager.musicAudioSource.mute) {
            this.musicToggle.isOn = false;
            this.musicToggleScript.SetToggleToOff (false);
        }
        else {
            this.musicToggle.isOn = true;
            this.musicToggleScript.SetToggleToOn (false);
        }
    }

    public void UpdateSFXToggle() {
        this.sfxToggle.isOn = uiManager.areSFXon;
        this.sfxToggleScript.Toggle (sfxToggle.isOn);
    }

    public void UpdateColorBlindToggle() {
        this.colorBlindToggle.isOn = uiManager.isColorBlindModeOn;
        this.colorBlindToggleScript.Toggle (colorBlindToggle.isOn);
    }

    public void ToggleMusic(bool isOn)
    {
        AnalyticsManager.logEventWithParameters("Toggle_Music_Press", new Dictionary<string, string>() {
            { "isOn", isOn.ToString() }});

        if (isOn)
        {
            //un-mutes the volume
            uiManager.musicAudioSource.mute = false;
            // The "Options" collection stores 1 for on and 0 for off under each option key.
            MyPlayerPrefs.SetCollectionInt("Options", MyPlayerPrefs.OPTION_MUSIC, 1);
        }
        else
        {
            //mutes the volume
            uiManager.musicAudioSource.mute = true;
            MyPlayerPrefs.SetCollectionInt("Options", MyPlayerPrefs.OPTION_MUSIC, 0);
        }
        // The local save runs before the PlayFab save, so the settings are kept on the device
        // either way.
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
        BackEndManager.SavePlayerDataToPlayFab();
        musicToggleScript.ToggleAndAnimate(isOn);

    }

    public void ToggleSFX(bool isOn)
    {
        AnalyticsManager.logEventWithParameters("Toggle_SFX_Press", new Dictionary<string, string>() {
            { "isOn", isOn.ToString() }});

        if (isOn)
        {
            uiManager.areSFXon = true;
            MyPlayerPrefs.SetCollectionInt("Options", MyPlayerPrefs.OPTION_SFX, 1);
        }
        else
        {
            uiManager.areSFXon = false;
            MyPlayerPrefs.SetCollectionInt("Options", MyPlayerPrefs.OPTION_SFX, 0);
        }
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
        BackEndManager.SavePlayerDataToPlayFab();
        sfxToggleScript.ToggleAndAnimate(isOn);
    }

    public void ToggleColorBlindMode(bool isOn) {
        AnalyticsManager.logEventWithParameters("Toggle_ColorBlind_Press", new Dictionary<string, string>() {
            { "isOn", isOn.ToString() }});
        
        if (isOn) {
            uiManager.isColorBlindModeOn = true;
            MyPlayerPrefs.SetCollectionInt("Options", MyPlayerPrefs.OPTION_COLORBLIND, 1);
        }
        else {
            uiManager.isColorBlindModeOn = false;
            MyPlayerPrefs.SetCollectionInt("Options", MyPlayerPrefs.OPTION_COLORBLIND, 0);
        }
        MyPlayerPrefs.SavePlayerDataInPlayerPrefs();
        BackEndManager.SavePlayerDataToPlayFab();
        colorBlindToggleScript.ToggleAndAnimate(isOn);
    }
}
