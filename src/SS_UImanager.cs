/*
 * Drives a song-selection screen: thirteen plates form a wrapping vertical list around the
 * selected chart, with a jacket image, detail texts and difficulty buttons beside it. Init must
 * run first; it looks up each plate's children, places the plates and fills them from
 * GameData.charts and SaveDataManager. Jump and ScrolltoNext then move the list by changing which
 * plate sits in which of thirteen fixed slots, refilling only the plate that wraps from one end to
 * the other and easing the rest over several frames. The busy flag and manager.selectedChart are
 * shared with the manager, and settings edits write straight into SaveDataManager.saveData.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using System.IO;

public class SS_UImanager : MonoBehaviour
{
    /// <summary>
    /// Indexed by plate, not by slot; a plate keeps its index while it moves between slots.
    /// </summary>
    List<GameObject> songPlates = new List<GameObject>();
    private TMP_Text[] song_title_txt = new TMP_Text[13];
    private TMP_Text[] author_txt = new TMP_Text[13];

    private GameObject[] song_title_obj = new GameObject[13];
    private GameObject[] author_obj = new GameObject[13];

    public SongSelectionManager manager;
    public Image Jacket_image;

    private Renderer[] songPlate_rnd = new Renderer[13];

    /// <summary>
    /// Indexed by slot 0 (top) to 12 (bottom); slot 6 is the centre that holds the selected chart.
    /// </summary>
    private Vector3[] platePos = new Vector3[13];
    private Vector3[] plateScale = new Vector3[13];

    private GameObject[] plate_btn = new GameObject[13];

    private SpriteRenderer[] level_back_sr = new SpriteRenderer[13];
    private TMP_Text[] level_txt = new TMP_Text[13];
    /// <summary>
    /// Second index is the difficulty, 0 to 2, in the same order as the difficulties array.
    /// </summary>
    private SpriteRenderer[,] resultMarker = new SpriteRenderer[13, 3];
    private GameObject[] locked_panel = new GameObject[13];

    public GameObject jacket_light_obj;
    private SpriteRenderer jacket_light;
    private Sprite jacketSprite;
    public TMP_Text dt_title, dt_author, dt_chartEdit, dt_score;
    private Image easy_btn_sr, normal_btn_sr, hard_btn_sr;

    public GameObject easy_btn, normal_btn, hard_btn;
    private GameObject easy_light, normal_light, hard_light;

    /// <summary>
    /// Slot offset kept in 0..12: plate i sits in slot (i + plateRotate) % 13, so the centre plate
    /// is mod(6 - plateRotate, 13), the top one mod(-plateRotate, 13) and the bottom one mod(12 -
    /// plateRotate, 13).
    /// </summary>
    private int plateRotate = 0;

    /// <summary>
    /// Order matches manager.selectedDifficulty, so difficulties[selectedDifficulty] gives the key
    /// passed to SaveDataManager.
    /// </summary>
    private string[] difficulties = {"EASY", "NORMAL", "HARD"};

    /// <summary>
    /// Starts true and stays true until Init finishes; Jump and ScrolltoNext set it again while
    /// they rearrange the plates.
    /// </summary>
    public bool busy = true;

    public Slider scrollSensitivity_sl;
    public Slider BGMVol_sl;
    public GameObject SettingPanel;
    public TMP_Text tScrollSpeed, tOffset;

    public IEnumerator Init()
    {
        for (int i = 0; i < 13; i++)
        {
            songPlates.Add(GameObject.Find("song_plate (" + i + ")"));
            // The 12 gaps of 55.583333 span 667 units, so slots run from y = 335 at the top to y =
            // -332 at the bottom.
            platePos[i] = new Vector3(-216, 335 - 55.583333333f * i, 0);
        }

        for (int i = 0; i < 13; i++)
        {
            song_title_obj[i] = songPlates[i].transform.Find("song_title").gameObject;
            author_obj[i] = songPlates[i].transform.Find("author").gameObject;

            song_title_txt[i] = song_title_obj[i].GetComponent<TMP_Text>();
            author_txt[i] = author_obj[i].GetComponent<TMP_Text>();

            songPlate_rnd[i] = songPlates[i].GetComponent<Renderer>();

            plate_btn[i] = songPlates[i].transform.Find("Button").gameObject;
            // A fresh copy per iteration, because a for loop's variable is shared by every lambda;
            // without it every button would jump to 13.
            int x = i;
            plate_btn[i].GetComponent<Button>().onClick.AddListener(()=>{manager._Jump(x);});

            level_back_sr[i] = songPlates[i].transform.Find("level_back").GetComponent<SpriteRenderer>();
            level_txt[i] = songPlates[i].transform.Find("level").GetComponent<TMP_Text>();

            resultMarker[i, 0] = songPlates[i].transform.Find("result_easy").GetComponent<SpriteRenderer>();
            resultMarker[i, 1] = songPlates[i].transform.Find("result_normal").GetComponent<SpriteRenderer>();
            resultMarker[i, 2] = songPlates[i].transform.Find("result_hard").GetComponent<SpriteRenderer>();

            locked_panel[i] = songPlates[i].transform.Find("lockedPanel").gameObject;
        }

        jacket_light = jacket_light_obj.GetComponent<SpriteRenderer>();
        easy_btn_sr = easy_btn.GetComponent<Image>();
        normal_btn_sr = normal_btn.GetComponent<Image>();
        hard_btn_sr = hard_btn.GetComponent<Image>();
        easy_light = easy_btn.transform.Find("circle_backlight").gameObject;
        normal_light = normal_btn.transform.Find("circle_backlight").gameObject;
        hard_light = hard_btn.transform.Find("circle_backlight").gameObject;

        for(int i = 0; i < 13; i++)
        {
            // With plateRotate at 0 each plate simply goes to the slot with its own index.
            int songNum = (i + plateRotate) % 13;
            songPlates[i].transform.position = World2Rect(platePos[songNum]);
        }

        for (int i = 0; i < 13; i++)
        {
            // Plate i shows the chart i - 6 places from the selection, wrapped round the chart
            // list; with selectedChart 0 and 20 charts, plate 0 shows chart 14, and with fewer
            // than 13 charts the same chart appears on several plates.
            UpdatePanel(i, this.mod(manager.selectedChart + i - 6, GameData.charts.Count));
            // Every plate starts dimmed; the centre one is lit just below.
            songPlate_rnd[i].material.color = new Color32(50, 50, 50, 255);
        }

        songPlate_rnd[6].material.color = Color.white;
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.black;
        author_txt[mod(6 - plateRotate, 13)].color = Color.black;

        DisplayImage(GameData.charts[manager.selectedChart].jacketPath);

        dt_title.text = GameData.charts[manager.selectedChart].songTitle;
        dt_author.text = GameData.charts[manager.selectedChart].composer;
        dt_chartEdit.text = "chart edit: " + GameData.charts[manager.selectedChart].chartEditor;

        int score = SaveDataManager.GetScore(GameData.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        // GetScore returns -1 when no score is stored, shown here as 0.
        if (score == -1)
        {
            score = 0;
        }

        dt_score.text = "score: " + score.ToString();

        // A locked song keeps its plate but hides every detail, with "???" as the title.
        if (SaveDataManager.saveData.score_data[GameData.charts[manager.selectedChart].songID].isLocked)
        {
            dt_title.text = "???";
            dt_author.text = "";
            dt_chartEdit.text = "";
            dt_score.text = "";
        }

        // Called with the stored difficulty to colour the buttons and plate levels and refresh the
        // score.
        UpdateDificulty(difficulties[manager.selectedDifficulty]);

        // After a 0.1 s pause the screen is released to input and the selected chart's BGM starts.
        yield return new WaitForSeconds(0.1f);

        busy = false;
        manager.PlayBGM();
    }

    void Hoge()
    {
    }

    /// <summary>
    /// Moves the clicked plate num to the centre one slot at a time, changing manager.selectedChart
    /// on each step, then shows the new chart's details and starts its BGM.
    /// </summary>
    public IEnumerator Jump(int num)
    {
        // Clicking the plate already in the centre does nothing and leaves busy as it is.
        if (num == mod(6 - plateRotate, 13))
        {
            yield break;
        }

        busy = true;

        yield return null;

        // Slot of num minus the centre slot, wrapped to -6..6; with plateRotate 0 and num 8 it is
        // 2, so the jacket shown is that of the chart two places ahead.
        int direction = this.mod(plateRotate + num - 6, 13);

        if (direction > 6)
        {
            direction -= 13;
        }
        DisplayImage(GameData.charts[mod(manager.selectedChart + direction, GameData.charts.Count)].jacketPath);

        songPlate_rnd[num].material.color = Color.white;
        song_title_txt[num].color = Color.black;
        author_txt[num].color = Color.black;

        // The old centre plate is dimmed before the steps begin.
        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = new Color32(50, 50, 50, 255);
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.white;
        author_txt[mod(6 - plateRotate, 13)].color = Color.white;


        // True when num lies below the centre; with plateRotate 0 and num 8, mod(-2, 13) is 11, so
        // the list steps forward.
        bool next = mod(6 - plateRotate - num, 13) > 6;

        // Each pass moves the list by exactly one slot, so a click six slots away runs six passes
        // of about ten frames each.
        while (mod(6 - plateRotate, 13) != num)
        {
            for (int i = 0; i < 13; i++)
            {
                int i2 = (i + plateRotate) % 13;
                songPlates[i].transform.position = World2Rect(platePos[i2]);
            }

            if (next)
            {
                manager.selectedChart = mod(manager.selectedChart + 1, GameData.charts.Count);
                int selectnum = mod(manager.selectedChart + 6, GameData.charts.Count);
                // The plate at the top slot takes the chart six places after the new selection,
                // then the rotation below wraps it to slot 12.
                UpdatePanel(mod(0 - plateRotate, 13), selectnum);
                plateRotate = mod(plateRotate - 1, 13);
            }
            else
            {
                manager.selectedChart = mod(manager.selectedChart - 1, GameData.charts.Count);
                int selectnum = mod(manager.selectedChart - 6, GameData.charts.Count);
                // The plate at the bottom slot takes the chart six places before the new selection
                // and wraps to slot 0.
                UpdatePanel(mod(12 - plateRotate, 13), selectnum);
                plateRotate = mod(plateRotate + 1, 13);
            }

            // After the rotation these are the plates now in the top and bottom slots; they are
            // snapped into place so the wrapped plate jumps across instead of sliding over the
            // list.
            int songPlateNum = mod(0 - plateRotate, 13);
            int songPlateNum2 = mod(12 - plateRotate, 13);
            songPlates[songPlateNum].transform.position = World2Rect(platePos[mod(songPlateNum + plateRotate, 13)]);
            songPlates[songPlateNum2].transform.position = World2Rect(platePos[mod(songPlateNum2 + plateRotate, 13)]);

            // Over ten frames the other plates cover 20 * deltaTime of their remaining distance
            // each frame, about a third at 60 fps.
            for (int i = 0; i < 10; i++)
            {
                for (int i2 = 0; i2 < 13; i2++)
                {
                    if (i2 != mod(0 - plateRotate, 13) && i2 != mod(12 - plateRotate, 13))
                    {
                        int songNum = (i2 + plateRotate) % 13;
                        songPlates[i2].transform.position += (World2Rect(platePos[songNum]) - songPlates[i2].transform.position) * 20f * Time.deltaTime;
                    }
                }
                yield return null;
            }

            // The easing stops short of the targets, so every plate is snapped to its exact slot
            // before the next step.
            for (int i = 0; i < 13; i++)
            {
                int i2 = mod(i + plateRotate, 13);
                songPlates[i].transform.position = World2Rect(platePos[i2]);
            }
        }

        dt_title.text = GameData.charts[manager.selectedChart].songTitle;
        dt_author.text = GameData.charts[manager.selectedChart].composer;
        dt_chartEdit.text = "chart edit: " + GameData.charts[manager.selectedChart].chartEditor;


        int score = SaveDataManager.GetScore(GameData.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
        {
            score = 0;
        }

        dt_score.text = "score: " + score.ToString();

        if (SaveDataManager.saveData.score_data[GameData.charts[manager.selectedChart].songID].isLocked)
        {
            dt_title.text = "???";
            dt_author.text = "";
            dt_chartEdit.text = "";
            dt_score.text = "";
        }

        yield return new WaitForSeconds(0.1f);

        manager.PlayBGM();

        busy = false;
    }

    /// <summary>
    /// Moves the list one slot down or up; manager.selectedChart is read as already pointing at the
    /// new chart and is not changed here.
    /// </summary>
    public IEnumerator ScrolltoNext(bool next)
    {
        // Set for the slot change only; it is cleared below before the highlight and easing run,
        // so another scroll can start while plates are still moving.
        busy = true;

        yield return null;

        // Snaps plates left mid-ease by an earlier scroll onto their slots before rotating again.
        for (int i = 0; i < 13; i++)
        {
            int i2 = (i + plateRotate) % 13;
            songPlates[i].transform.position = World2Rect(platePos[i2]);
        }

        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = new Color32(50, 50, 50, 255);
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.white;
        author_txt[mod(6 - plateRotate, 13)].color = Color.white;

        if (next)
        {
            // selectedChart + 6 is the chart for the new bottom slot once the plate at slot 0
            // wraps there.
            int selectnum = mod(manager.selectedChart + 6, GameData.charts.Count);
            UpdatePanel(mod(0 - plateRotate, 13), selectnum);
            plateRotate = mod(plateRotate - 1, 13);
        }
        else
        {
            int selectnum = mod(manager.selectedChart - 6, GameData.charts.Count);
            UpdatePanel(mod(12 - plateRotate, 13), selectnum);
            plateRotate = mod(plateRotate + 1, 13);
        }

        int songPlateNum = mod(0 - plateRotate, 13);
        int songPlateNum2 = mod(12 - plateRotate, 13);
        songPlates[songPlateNum].transform.position = World2Rect(platePos[mod(songPlateNum + plateRotate, 13)]);
        songPlates[songPlateNum2].transform.position = World2Rect(platePos[mod(songPlateNum2 + plateRotate, 13)]);

        busy = false;

        // The new centre is lit one frame after the rotation.
        yield return null;

        songPlate_rnd[mod(6 - plateRotate, 13)].material.color = Color.white;
        song_title_txt[mod(6 - plateRotate, 13)].color = Color.black;
        author_txt[mod(6 - plateRotate, 13)].color = Color.black;

        DisplayImage(GameData.charts[manager.selectedChart].jacketPath);

        dt_title.text = GameData.charts[manager.selectedChart].songTitle;
        dt_author.text = GameData.charts[manager.selectedChart].composer;
        dt_chartEdit.text = "chart edit: " + GameData.charts[manager.selectedChart].chartEditor;

        int score = SaveDataManager.GetScore(GameData.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
        {
            score = 0;
        }

        dt_score.text = "score: " + score.ToString();

        if (SaveDataManager.saveData.score_data[GameData.charts[manager.selectedChart].songID].isLocked)
        {
            dt_title.text = "???";
            dt_author.text = "";
            dt_chartEdit.text = "";
            dt_score.text = "";
        }


        // Same ten-frame easing as Jump; the top and bottom plates were already snapped.
        for (int i = 0; i < 10; i++)
        {
            for (int i2 = 0; i2 < 13; i2++)
            {
                if (i2 != mod(0 - plateRotate, 13) && i2 != mod(12 - plateRotate, 13))
                {
                    int songNum = (i2 + plateRotate) % 13;
                    songPlates[i2].transform.position += (World2Rect(platePos[songNum]) - songPlates[i2].transform.position) * 20f * Time.deltaTime;
                }
            }
            yield return null;
        }

        for (int i = 0; i < 13; i++)
        {
            int i2 = mod(i + plateRotate, 13);
            songPlates[i].transform.position = World2Rect(platePos[i2]);
        }

        // BGM starts 0.1 s after the plates settle.
        yield return new WaitForSeconds(0.1f);

        manager.PlayBGM();
    }

    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    /// <summary>
    /// Shows the jacket at path in Jacket_image and tints jacket_light with its average colour; a
    /// missing file clears the sprite and leaves the tint as it was.
    /// </summary>
    private void DisplayImage(string path)
    {
        if (!File.Exists(path))
        {
            Jacket_image.sprite = null;
            return;
        }

        // The whole file is read into memory, so its length must fit in an int.
        BinaryReader BR = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        byte[] imgData = BR.ReadBytes((int)BR.BaseStream.Length);
        BR.Close();
        // LoadImage sizes the texture to the decoded image, PNG or JPEG, so it starts as a 2x2
        // placeholder.
        Texture2D tex = new Texture2D(2, 2);
        tex.LoadImage(imgData);
        var sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), Vector2.zero);
        // The jacket made for the last song is released, so scrolling does not pile up textures.
        if (jacketSprite != null)
        {
            Destroy(jacketSprite.texture);
            Destroy(jacketSprite);
        }
        jacketSprite = sprite;
        Jacket_image.sprite = sprite;

        // Every 50th pixel is sampled; a 100x100 jacket gives 10000 pixels and 200 samples.
        Color32[] jTexCol32 = tex.GetPixels32();
        int l32 = jTexCol32.Length;
        float lightR = 0, lightG = 0, lightB = 0;
        int lightC = 0;
        for (int j = 0; j < l32; j += 50)
        {
            lightC++;
            lightR += jTexCol32[j].r;
            lightG += jTexCol32[j].g;
            lightB += jTexCol32[j].b;
        }
        int aveR = (int)(lightR / lightC), aveG = (int)(lightG / lightC), aveB = (int)(lightB / lightC);
        // dif ends as the smallest of 255 minus each channel, so adding it lifts the brightest
        // channel to 255 and keeps the gaps between channels; an average of (100, 150, 200) gives
        // dif 55 and (155, 205, 255).
        int dif = 255;
        if ((255 - aveR) <= dif)
        {
            dif = 255 - aveR;
        }
        if ((255 - aveG) <= dif)
        {
            dif = 255 - aveG;
        }
        if ((255 - aveB) <= dif)
        {
            dif = 255 - aveB;
        }
        aveR += dif;
        aveG += dif;
        aveB += dif;

        // Alpha 50 of 255 keeps the light faint.
        jacket_light.color = new Color32((byte)aveR, (byte)aveG, (byte)aveB, 50);
    }

    /// <summary>
    /// Fills plate panelNum from chart: title, composer, level at the selected difficulty, one
    /// result marker per difficulty and the locked cover.
    /// </summary>
    private void UpdatePanel(int panelNum, int chart)
    {
        song_title_txt[panelNum].text = GameData.charts[chart].songTitle;
        author_txt[panelNum].text = GameData.charts[chart].composer;
        // level is indexed by difficulty, so each chart's level needs at least three entries.
        level_txt[panelNum].text = GameData.charts[chart].level[manager.selectedDifficulty].ToString();

        for(int i = 0; i < 3; i++)
        {
            // Any result other than the three named ones, including none, leaves the marker gray.
            string result = SaveDataManager.GetResult(GameData.charts[chart].songID, difficulties[i]);
            if(result == "CLEAR")
            {
                resultMarker[panelNum, i].color = new Color32(0, 168, 255, 255);
            }
            else if(result == "FULL_COMBO")
            {
                resultMarker[panelNum, i].color = new Color32(5, 188, 0, 255);
            }
            else if (result == "ALL_PERFECT")
            {
                resultMarker[panelNum, i].color = new Color32(190, 44, 0, 255);
            }
            else
            {
                resultMarker[panelNum, i].color = Color.gray;
            }
        }

        if (SaveDataManager.saveData.score_data[GameData.charts[chart].songID].isLocked)
        {
            locked_panel[panelNum].SetActive(true);
        }
        else
        {
            locked_panel[panelNum].SetActive(false);
        }
    }

    /// <summary>
    /// Maps "EASY", "NORMAL" or "HARD" to selectedDifficulty 0, 1 or 2 and lights that button; any
    /// other string keeps the current index but still refreshes the score and levels.
    /// </summary>
    public void UpdateDificulty(string difficulty)
    {
        if(difficulty == "EASY")
        {
            manager.selectedDifficulty = 0;
            easy_btn_sr.color = new Color32(0, 168, 255, 255);
            normal_btn_sr.color = Color.gray;
            hard_btn_sr.color = Color.gray;
            easy_light.SetActive(true);
            normal_light.SetActive(false);
            hard_light.SetActive(false);
        }
        else if (difficulty == "NORMAL")
        {
            manager.selectedDifficulty = 1;
            easy_btn_sr.color = Color.gray;
            normal_btn_sr.color = new Color32(5, 188, 0, 255);
            hard_btn_sr.color = Color.gray;
            easy_light.SetActive(false);
            normal_light.SetActive(true);
            hard_light.SetActive(false);
        }
        else if (difficulty == "HARD")
        {
            manager.selectedDifficulty = 2;
            easy_btn_sr.color = Color.gray;
            normal_btn_sr.color = Color.gray;
            hard_btn_sr.color = new Color32(190, 44, 0, 255);
            easy_light.SetActive(false);
            normal_light.SetActive(false);
            hard_light.SetActive(true);
        }

        int score = SaveDataManager.GetScore(GameData.charts[manager.selectedChart].songID, difficulties[manager.selectedDifficulty]);
        if (score == -1)
        {
            score = 0;
        }
        
        dt_score.text = "score: " + score.ToString();


        for (int i = 0; i < 13; i++)
        {
            // Same slot offset as in Jump, so plate i shows the level of the chart that many
            // places from the selection.
            int direction = this.mod(plateRotate + i - 6, 13);

            if (direction > 6)
            {
                direction -= 13;
            }
            level_txt[i].text = GameData.charts[mod(manager.selectedChart + direction, GameData.charts.Count)].level[manager.selectedDifficulty].ToString();

            if (manager.selectedDifficulty == 0)
            {
                level_back_sr[i].color = new Color32(0, 91, 149, 255);
            }
            else if (manager.selectedDifficulty == 1)
            {
                level_back_sr[i].color = new Color32(4, 118, 0, 255);
            }
            else if (manager.selectedDifficulty == 2)
            {
                level_back_sr[i].color = new Color32(190, 44, 0, 255);
            }
        }
    }

    /// <summary>
    /// Opening loads the stored settings into the panel; closing writes the slider values back to
    /// saveData and manager and saves under GameData.player_name.
    /// </summary>
    public void OpenSettingPanel(bool open)
    {
        if (open)
        {
            SettingPanel.SetActive(true);
            // The slider is inverted: a stored sensitivity of 0.3 shows as 0.7, and closing
            // converts it back.
            scrollSensitivity_sl.value = 1f - SaveDataManager.saveData.settings.scrollSensitivity;
            BGMVol_sl.value = SaveDataManager.saveData.settings.bgmVol;
            tOffset.text = SaveDataManager.saveData.settings.judgeCalibration.ToString("F2");
            tScrollSpeed.text = SaveDataManager.saveData.settings.scrollSpeed.ToString("F2");
        }
        else
        {
            manager.scrollSensitivity = 1f - scrollSensitivity_sl.value;
            SaveDataManager.saveData.settings.scrollSensitivity = manager.scrollSensitivity;
            SaveDataManager.saveData.settings.bgmVol = BGMVol_sl.value;
            SaveDataManager.Save(GameData.player_name);

            SettingPanel.SetActive(false);
        }
    }

    /// <summary>
    /// Changes judgeCalibration in 0.01 steps in saveData only; it reaches disk when Save runs, as
    /// on closing the settings panel.
    /// </summary>
    public void IncreaseJudgeCallib(bool increase)
    {
        if (increase)
        {
            SaveDataManager.saveData.settings.judgeCalibration += 0.01f;
            tOffset.text = SaveDataManager.saveData.settings.judgeCalibration.ToString("F2");
        }
        else
        {
            SaveDataManager.saveData.settings.judgeCalibration -= 0.01f;
            tOffset.text = SaveDataManager.saveData.settings.judgeCalibration.ToString("F2");
        }
    }

    /// <summary>
    /// Changes scrollSpeed in 0.1 steps in saveData only, saved the same way; neither method clamps
    /// the value.
    /// </summary>
    public void IncreaseScrollSpeed(bool increase)
    {
        if (increase)
        {
            SaveDataManager.saveData.settings.scrollSpeed += 0.1f;
            tScrollSpeed.text = SaveDataManager.saveData.settings.scrollSpeed.ToString("F2");
        }
        else
        {
            SaveDataManager.saveData.settings.scrollSpeed -= 0.1f;
            tScrollSpeed.text = SaveDataManager.saveData.settings.scrollSpeed.ToString("F2");
        }
    }

    /// <summary>
    /// Scales layout units down by 52 and lifts y by 1; slot 0 at (-216, 335, 0) becomes about
    /// (-4.154, 7.442, 0).
    /// </summary>
    private Vector3 World2Rect(Vector3 v3)
    {
        return new Vector3(v3.x / 52, v3.y / 52 + 1, v3.z / 52);
    }

    /// <summary>
    /// Remainder always in 0..m-1 for positive m, unlike %, which keeps the sign: mod(-2, 13) is 11
    /// where -2 % 13 is -2.
    /// </summary>
    private int mod(int a, int m)
    {
        int q = 0;
        if (a >= 0) { q = a % m; }
        else { while (a < 0) { a += m; } q = a % m; }
        return q;
    }
}
