/*
 * Loads one difficulty of a rhythm-game chart from a text file, turns each measure into Note
 * records with hit times, lanes, hold ticks and optional motion paths, and then drives play on
 * Unity's DSP audio clock. Start parses the chart, sums the maximum score, builds hidden note
 * objects, fixes initialNoteTime as the DSP time of chart time zero and starts PlayBGM, which
 * schedules the music from that same origin. Update then launches each group of notes when its
 * launch time arrives, ticks the autoplay sound and handles pause. Once every note is launched and
 * the music has stopped, it hands the results to GameData and changes scene. UpdateScore is the
 * public hook for judgments, and Resume re-anchors initialNoteTime to the music after a pause.
 */
using UnityEngine;
using System;
using System.IO;
using System.Globalization;
using System.Media;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

public class GameDirector : MonoBehaviour
{
    public string songID;
    public string title;
    public string composer;
    public string chartEditor;
    public string illustrator;
    public string difficulty;
    public int level;
    public string pngPath;
    public int score;
    public int combo;
    public int maxCombo;
    /// <summary>
    /// Highest reachable raw score, summed in Start as 100 per note plus 100 per hold tick;
    /// UpdateScore divides by it to scale actualScore to one million.
    /// </summary>
    private int totalscore=0;
    /// <summary>
    /// Raw points earned so far from judgments.
    /// </summary>
    private int actualScore;
    private int perfectCount=0;
    private int greatCount=0;
    private int goodCount=0;
    private int missCount=0;
    private int badCount=0;
    private int fastCount=0;
    private int lateCount=0;
    public float bpm;
    /// <summary>
    /// Beats per measure; a #BEAT line changes it for later measures.
    /// </summary>
    private int beat;
    /// <summary>
    /// Seconds between chart time zero and the music start, built in Start from the chart value and
    /// both judge calibrations.
    /// </summary>
    private float offset;
    private float songVol;
    private string waveFile;
    private string[] measures;
    /// <summary>
    /// Per-gate table filled in Start: notes[g,k] is the k-th note on gate g in chart order.
    /// </summary>
    public Note[,] notes;
    public GameObject floorNote1;
    public GameObject skyNote1;
    public GameObject floorNote2;
    public GameObject skyNote2;
    public GameObject longNote;
    public GameObject upNote;
    public GameObject downNote;
    // レーンに流れるノーツを格納したリスト
    public List<Note> notesList = new List<Note>();
    /// <summary>
    /// Spawn points per gate: gates 0–3 are the lower row at y -0.89 and gates 4–7 the upper row at
    /// y 0.89, x from -1.5 to 1.5, all at z 100.
    /// </summary>
    Vector3[] instantiatePos = new Vector3[8];
    private int perfectScore=100;
    private int greatScore=98;
    private int goodScore=50;
    /// <summary>
    /// DSP time at which chart time zero falls; note times, launch times and the music schedule are
    /// all measured from it.
    /// </summary>
    public double initialNoteTime;
    public float fps;
    private AudioSource bgm;
    public double audioTimer;
    /// <summary>
    /// Two players for the same woodblock sound; Update plays only se[0], for autoplay.
    /// </summary>
    private SoundPlayer[] se=new SoundPlayer[2];
    private double initialdspTime;
    public string chart;
    public float defaultJudgeCalibration;
    public bool autoPlay=false;
    /// <summary>
    /// Notes not yet launched, in chart order; Update removes each group as it launches, and
    /// GetNextNotes searches only this list.
    /// </summary>
    List<Note> notesList_notLaunched=new List<Note>();
    /// <summary>
    /// Group of notes sharing the earliest pending launch time.
    /// </summary>
    private Note[] nextNotes;
    public GameObject pausePanel;
    public bool pause;
    public bool play;
    public bool finished;
    public bool isStoryMode;
    /// <summary>
    /// Count of notes whose hit time has passed, advanced by at most one per frame in Update.
    /// </summary>
    private int passedNoteCount;

    void Start()
    {
        // Fixed judgment shift, added to offset below together with the player's calibration
        // setting.
        defaultJudgeCalibration=-0.12f;
        se[0]=new SoundPlayer(Application.dataPath+"/ChartMaker/Woodblock.wav");
        se[1]=new SoundPlayer(Application.dataPath+"/ChartMaker/Woodblock.wav");
        
        instantiatePos[0] = new Vector3(-1.5f, -0.89f, 100f);
        instantiatePos[1] = new Vector3(-0.5f, -0.89f, 100f);
        instantiatePos[2] = new Vector3(0.5f, -0.89f, 100f);
        instantiatePos[3] = new Vector3(1.5f, -0.89f, 100f);
        instantiatePos[4] = new Vector3(-1.5f, 0.89f, 100f);
        instantiatePos[5] = new Vector3(-0.5f, 0.89f, 100f);
        instantiatePos[6] = new Vector3(0.5f, 0.89f, 100f);
        instantiatePos[7] = new Vector3(1.5f, 0.89f, 100f);
        perfectScore=100;
        greatScore=98;
        goodScore=50;
        pause = false;
        play = false;
        finished = false;
        // debug用
        if (GameData.chart.songID == "") {
            // Fills in a sample chart and session values so the scene can run without a song
            // selected; level index 1 is the NORMAL slot read just below.
            GameData.chart = new Chart
            {
                songID = "0",
                songTitle = "トロピカル無職",
                composer = "サンプル作曲者",
                chartEditor = "サンプル譜面師",
                illustrator = "サンプル絵師",
                chartFile = "0.chart",
                bpm = 120,
                offset = -0.64f,
                beat = 4,
                songVol = 0.8f
            };
            GameData.chart.level[1] = 8;
            GameData.difficulty = "NORMAL";
            GameData.token = "YOUR_TOKEN";
            GameData.player_name = "developer";
            GameData.onlineMode = true;
        }

        // ゲームシーン必要データをGameDataから受け取り
        songID = GameData.chart.songID;
        title = GameData.chart.songTitle;
        composer = GameData.chart.composer;
        chartEditor = GameData.chart.chartEditor;
        illustrator = GameData.chart.illustrator;
        string[] difficulties = { "EASY", "NORMAL", "HARD" };
        difficulty = GameData.difficulty;
        // The difficulty's position in the array picks the level slot, so EASY reads level[0],
        // NORMAL level[1] and HARD level[2].
        level = GameData.chart.level[Array.IndexOf(difficulties, difficulty)];
        bpm = GameData.chart.bpm;
        // Example with the sample chart and a calibration setting of 0: -0.64 + -0.12 + 0 gives an
        // offset of -0.76 s.
        offset = GameData.chart.offset + defaultJudgeCalibration + SaveDataManager.saveData.settings.judgeCalibration;
        beat = GameData.chart.beat;
        songVol = GameData.chart.songVol;
        chart = GameData.chart.chartFile;
        Debug.Log(chart);
        waveFile = Application.dataPath + "/Data/Songs/" + songID + ".mp3";
        pngPath = Application.dataPath + "/Data/Songs/" + songID + ".png";
        if (!File.Exists(pngPath)) {
            // Falls back to the shared placeholder image when the song has no picture of its own.
            pngPath = Application.dataPath + "/Data/Songs/NoImage.png";
        }
        // Edit and test play take the audio path straight from the chart; a normal play unlocks
        // the song if it is locked and saves at once.
        if (GameData.editMode || GameData.testPlay) {
            waveFile=GameData.chart.wav;
        } else {
            if (SaveDataManager.IsSongLocked(songID)) {
                SaveDataManager.UnlockSong(songID);
                SaveDataManager.Save(GameData.player_name);
            }
        }
        Debug.Log(GameData.chart.offset);
        Debug.Log(defaultJudgeCalibration);
        Debug.Log(SaveDataManager.saveData.settings.judgeCalibration);
        String text;
        if (GameData.editMode || GameData.testPlay) {
            text=chart;
        } else {
            text=Application.dataPath+"/Data/Songs/"+chart;
        }
        // A downloaded player chart overrides both paths above with its file in the Download
        // folder.
        if (GameData.playerChartMode == true) {
            text=Application.dataPath+"/Data/Download/"+GameData.chart.songID + ".chart";
        }
        using StreamReader sr=new StreamReader(text);
        // strの処理
        while(!sr.EndOfStream) {
            string str = sr.ReadLine();
            while (str != null && str.Contains("//")) {
                str = sr.ReadLine();
            }
            if (str == null || str.Contains(String.Format("DIFFICULTY:{0},{1}",difficulty,level))) {
                break;
            }
        }
        // Seconds a note takes to reach the judgment point before the player's scroll speed is
        // applied; it stays 1 until a #SCROLLTIME or #SCROLLSPEED line sets it.
        float arrowTime = 1;
        // In debug mode one line after the header is dropped. Then startMeasure measure lines are
        // read and discarded while their directives still update scroll time, beat and bpm, so the
        // first kept measure lands at chart time zero.
        if(GameData.debugMode) {
            sr.ReadLine();
            for (int i=0;i<GameData.startMeasure && !sr.EndOfStream;i++) {
                Debug.Log("hello");
                string str = sr.ReadLine();
                // Each pass of the for loop consumes any comment and directive lines plus one
                // measure line, which is thrown away without adding to delay.
                while (str.Contains("//") || str.Contains("#")) {
                    if (str.Contains("#") && !str.Contains("//")) {
                        if (str.Contains("#SCROLLTIME")) {
                            arrowTime = float.Parse(str.Replace("#SCROLLTIME ",""), CultureInfo.InvariantCulture);
                        } else if (str.Contains("#SCROLLSPEED")) {
                            // A scroll speed is the reciprocal of a scroll time, so #SCROLLSPEED 2
                            // gives 0.5 s.
                            arrowTime = 1/float.Parse(str.Replace("#SCROLLSPEED ",""), CultureInfo.InvariantCulture);
                        } else if (str.Contains("#BEAT")) {
                            beat = int.Parse(str.Replace("#BEAT ",""));
                        } else if (str.Contains("#BPMCHANGE")) {
                            bpm = float.Parse(str.Replace("#BPMCHANGE ",""), CultureInfo.InvariantCulture);
                        }
                    }
                    str = sr.ReadLine();
                }
            }
        }
        // Running start time, in seconds from chart time zero, of the current measure.
        float delay = 0;
        while (!sr.EndOfStream) {
            string str = sr.ReadLine();
            while (str != null && str.Contains("//")) {
                str = sr.ReadLine();
            }
            // Parsing stops at #END or end of file; the directive lines below change state for
            // later measures only, and unknown directives are ignored.
            if (str == null || str == "#END") {break;}
            if (str.Contains("#")) {
                if (str.Contains("#DELAY")) {
                    // A #DELAY adds its seconds to the running time without a measure, shifting
                    // every later note.
                    delay += float.Parse(str.Replace("#DELAY ",""), CultureInfo.InvariantCulture);
                } else if (str.Contains("#SCROLLTIME")) {
                    arrowTime = float.Parse(str.Replace("#SCROLLTIME ",""), CultureInfo.InvariantCulture);
                } else if (str.Contains("#SCROLLSPEED")) {
                    arrowTime = 1/float.Parse(str.Replace("#SCROLLSPEED ",""), CultureInfo.InvariantCulture);
                } else if (str.Contains("#BEAT")) {
                    beat = int.Parse(str.Replace("#BEAT ",""));
                } else if (str.Contains("#BPMCHANGE")) {
                    bpm = float.Parse(str.Replace("#BPMCHANGE ",""), CultureInfo.InvariantCulture);
                }
            } else {
                // 1小節の時間
                float measureTime = 60/bpm*beat;
                // スクロール上で何拍目か，で管理する．(計算作業)
                float lengthFromLast = 0;
                // Commas inside braces become semicolons so the split on commas below cuts only
                // between slots; for example "1:5{(0,1,50)}" becomes "1:5{(0;1;50)}".
                if(str.Contains("{") && str.Contains("}")) {
                    string[] motionPropertyElements = extract(str,"{}");
                    foreach (string motionPropertyElement in motionPropertyElements) {
                        str=str.Replace("{"+motionPropertyElement+"}","{"+motionPropertyElement.Replace(",",";")+"}");
                    }
                }
                // A measure line is a comma list of equal slots, each lasting
                // measureTime/slotCount. At 120 bpm and 4 beats a measure is 2 s, so four slots
                // start 0, 0.5, 1 and 1.5 s after delay. A slot of "0" is empty.
                string[] temp = str.Split(',');
                // 上のstrの処理で，strの変数を変えているだけで読み込みの処理は変わらない．
                for(int i=0;i<temp.Length;i++) {
                    if(temp[i]!="0") {
                        // Arrows joined by '&' share the slot's time; each has the form type:gate,
                        // both counted from 1, plus an optional brace part.
                        string[] arrows = temp[i].Split('&');
                        // Row change from the last parsed note to this slot's first arrow: 0 for
                        // the same row, 1 for lower to upper, -1 for upper to lower. Example: last
                        // gate 2 (0-based, lower) and an arrow on gate 6 give (6-1)/4 - 2/4 = 1.
                        // The chart's first note keeps 0.
                        int dirSide=0;
                        if (notesList.Count>0) {
                            int lastgate=notesList[notesList.Count-1].gate;
                            string str1 = arrows[0].Split(':')[1];
                            if(str1.Contains("{") && str1.Contains("}")) {
                                string motionProperty = extract(str1, "{}")[0];
                                str1=str1.Replace("{"+motionProperty+"}","");
                            }
                            dirSide=(int.Parse(str1)-1)/4-lastgate/4;
                        }
                        for(int j=0;j<arrows.Length;j++) {
                            Note note=new Note() ;
                            // {～}があるとき，MotionProperty
                            //ロングノートがある場合
                            if(arrows[j][0]=='3' &&(arrows[j].Contains("{")) && (arrows[j].Contains("}"))) {
                                string motionProperty=extract(arrows[j],"{}")[0];
                                float longBeatNum = float.Parse(motionProperty, CultureInfo.InvariantCulture);
                                note.longBeatNum=longBeatNum;
                                arrows[j]=arrows[j].Replace("{"+motionProperty+"}","");
                                string[] temp2 = arrows[j].Split(':');

                                note.time =  delay+lengthFromLast;
                                note.type = int.Parse(temp2[0])-1;
                                note.gate = int.Parse(temp2[1])-1;
                                // Travel time divided by the player's scroll speed setting;
                                // arrowTime 1 at speed 2 gives 0.5 s.
                                note.scrollTime = arrowTime/SaveDataManager.saveData.settings.scrollSpeed;

                                var tempTimes=new List<double>();
                                double tempTime=0;
                                // Hold ticks fall every half beat (30/bpm s) after the head,
                                // (int)(2*beats)-2 of them, each worth a perfect in the maximum.
                                // At 120 bpm a 2-beat hold gets ticks at +0.25 and +0.5 s, and a
                                // hold of one beat or less gets none.
                                for (int k=0;k<(int)(2*longBeatNum)-2;k++) {
                                    tempTime+=30/bpm;
                                    tempTimes.Add(note.time+tempTime);
                                    totalscore+=perfectScore;
                                }
                                note.longNoteTimes = tempTimes.ToArray();
                            }
                            // {～}があって，type==2 でないとき
                            else if((arrows[j].Contains("{")) && (arrows[j].Contains("}"))) {
                                string motionProperty=extract(arrows[j],"{}")[0];
                                arrows[j]=arrows[j].Replace("{"+motionProperty+"}","");
                                string[] temp2 = arrows[j].Split(':');

                                note.time =  delay+lengthFromLast;
                                note.type = int.Parse(temp2[0]) - 1;
                                note.gate = int.Parse(temp2[1])-1;
                                note.scrollTime = arrowTime/SaveDataManager.saveData.settings.scrollSpeed;

                                // For other notes the brace part is a list of (x,y,z) groups, with
                                // commas already turned into semicolons, read in order as
                                // waypoints of the note's path.
                                string[] motionPropertyElements = extract(motionProperty,"()");
                                // mp2=MotionProperty2
                                List<Vector3> mp2 = new List<Vector3>(); 
                                Vector3 lastmp2 = instantiatePos[note.gate];
                                
                                // 動きの記述が飛んでいたら補正
                                for (int k=0;k<motionPropertyElements.Length;k++) {
                                    int n=0;
                                    // An empty group "()" is filled by linear interpolation
                                    // between the last point and the next given one n groups
                                    // ahead, or the gate's point at z 0 if none follows. With
                                    // "(0;0;80)()(0;0;40)" the gap becomes (0,0,60), and two gaps
                                    // between a and b become (2a+b)/3 and (a+2b)/3.
                                    if (motionPropertyElements[k]=="") {
                                        Vector3 nextmp2 = instantiatePos[note.gate] + 
                                                            new Vector3(0f,0f,-100f);
                                        while (n+k<motionPropertyElements.Length) {
                                            if (motionPropertyElements[n+k]!="") {
                                                string[] temp4 = motionPropertyElements[n+k].Split(';');
                                                nextmp2 = new Vector3(float.Parse(temp4[0], CultureInfo.InvariantCulture),
                                                                    float.Parse(temp4[1], CultureInfo.InvariantCulture),
                                                                    float.Parse(temp4[2], CultureInfo.InvariantCulture));
                                                break;
                                            }
                                            n++;
                                        }
                                        Vector3 tempmp2 = (n * lastmp2 + nextmp2)/(n+1);
                                        lastmp2 = tempmp2;
                                        mp2.Add(tempmp2);
                                    } else {
                                        string[] temp4 = motionPropertyElements[k].Split(';');
                                        Vector3 tempmp2 = new Vector3(float.Parse(temp4[0], CultureInfo.InvariantCulture),
                                                                    float.Parse(temp4[1], CultureInfo.InvariantCulture),
                                                                    float.Parse(temp4[2], CultureInfo.InvariantCulture));
                                        lastmp2 = tempmp2;
                                        mp2.Add(tempmp2);
                                    }
                                }

                                // Every path ends at the gate's spawn point moved to z 0.
                                mp2.Add(instantiatePos[note.gate] + new Vector3(0f,0f,-100f));
                                Vector3[] motionPropertyElements2 = mp2.ToArray();
                                // 補正終わり

                                note.motionProperty=motionPropertyElements2;
                            }
                            //ロングノートでもモーションプロパティでもないとき
                            else {
                                string[] temp2 = arrows[j].Split(':');

                                note.time =  delay+lengthFromLast;
                                note.type = int.Parse(temp2[0]) - 1;
                                note.gate = int.Parse(temp2[1])-1;
                                note.scrollTime = arrowTime/SaveDataManager.saveData.settings.scrollSpeed;
                            }
                            // A row change overrides the parsed type for the step's arrows on the row
                            // it moves to: 3 selects upNote and 4 selects downNote in Instantiate_Note.
                            // A long note made so has no hold ticks to score.
                            if (dirSide==1 && note.gate>=4) {
                                note.type=3;
                            } else if(dirSide==-1 && note.gate<4) {
                                note.type=4;
                            }
                            if (note.type>2 && note.longNoteTimes!=null) {
                                totalscore-=perfectScore*note.longNoteTimes.Length;
                            }

                            // The id equals the note's index in notesList.
                            note.id=notesList.Count;
                            notesList.Add(note);
                        }
                    }
                    lengthFromLast += measureTime/temp.Length;
                }
                delay += measureTime;
            }
        }
        sr.Close();

        // Adds a perfect's worth for every note, long-note heads included, to the hold ticks
        // counted above.
        for (int i=0;i<notesList.Count;i++) {
            totalscore+=perfectScore;
        }

        // Counts notes per gate to size the table; an empty chart gives an 8 by 1 table.
        int[] noteCounter = new int[8];
        for (int i=0;i<notesList.Count;i++) {
            for(int l=0;l<8;l++) {
                if(notesList[i].gate==l) {
                    noteCounter[l]++;
                }
            }
        }
        int maxNoteCounter = noteCounter.Max();

        notes = new Note[8,maxNoteCounter+1];
        noteCounter = new int[8];
        // Fills each gate's column in notesList order, reusing the zeroed counters as write
        // positions.
        for(int i=0;i<notesList.Count;i++) {
            notes[notesList[i].gate,noteCounter[notesList[i].gate]]=notesList[i];
            noteCounter[notesList[i].gate]++; 
        }

        // The music is scheduled at initialNoteTime + offset, so it starts 3 s from now when
        // offset is negative and 3 + offset s from now otherwise. With offset -0.76 the note
        // origin is now + 3.76 and the music starts at now + 3.
        if (offset < 0) {
            initialNoteTime = AudioSettings.dspTime - offset + 3;
        } else {
            initialNoteTime = AudioSettings.dspTime + 3;
        }
        
        for(int i=0;i<notesList.Count;i++) {
            // All note objects are created up front and left inactive until launch.
            notesList[i].instance = Instantiate_Note(notesList[i]);
        }
        
        for(int i=0;i<notesList.Count;i++) {
            // A note launches scrollTime seconds before its hit time so that it reaches the
            // judgment point on time.
            notesList[i].launchTime=notesList[i].time-notesList[i].scrollTime;
        }
        for(int i=0;i<notesList.Count;i++) {
            notesList_notLaunched.Add(notesList[i]);
        }
        nextNotes=GetNextNotes();
        // With no notes at all the stage is finished from the start.
        finished = nextNotes.Length==0;
        // If the first launch is already due, initialNoteTime moves later so that launch falls 1 s
        // from now; a first gap of -0.5 s gives a shift of 1.5 s. PlayBGM starts after this, so
        // the music follows the shift.
        if (!finished && nextNotes[0].launchTime+initialNoteTime-AudioSettings.dspTime < 0) {
            double shift = -nextNotes[0].launchTime-initialNoteTime+AudioSettings.dspTime+1;
            initialNoteTime+=shift;
            for(int i=0;i<notesList.Count;i++) {
                notesList[i].launchTime=notesList[i].time-notesList[i].scrollTime;
            }
        }

        // PlayBGM runs up to its first yield inside this call, so bgm is assigned before the first
        // Update.
        StartCoroutine(PlayBGM(waveFile));
        play=true;
    }

    void Update()
    {
        // Instantaneous frame rate from the last frame's duration.
        fps=1/Time.deltaTime;
        if (pause) {
            if(Input.GetKeyDown(KeyCode.Escape)) {
                Resume();
            }
        } else {
            // finished means only that every note has been launched; the results and scene change
            // also wait for the music to stop.
            if (!bgm.isPlaying && finished) {
                GameData.score = score;
                GameData.combo = maxCombo;
                GameData.perfectCount = perfectCount;
                GameData.greatCount = greatCount;
                GameData.goodCount = goodCount;
                GameData.badCount = badCount;
                GameData.missCount = missCount;
                GameData.fastCount = fastCount;
                GameData.lateCount = lateCount;
                Debug.Log("debug="+ GameData.debugMode.ToString());
                Debug.Log("edit="+ GameData.editMode.ToString());
                Debug.Log("testPlay="+ GameData.testPlay.ToString());
                // Debug sessions return to the editor or editor home they came from; other plays
                // go to the results scene.
                if (GameData.debugMode) {
                    // ゲームシーン動作テスト用
                    if (GameData.editMode) {
                        if (GameData.restricted_ChartEditor) {SceneManager.LoadScene("ChartMakerScene_restricted");}
                        else {SceneManager.LoadScene("ChartMakerScene");}
                    } else if(GameData.testPlay) {
                        SceneManager.LoadScene("ChartMaker_Home");
                    } else {
                        SceneManager.LoadScene("ResultScene");
                    }
                } else {
                    SceneManager.LoadScene("ResultScene");
                }
            }

            // Pausing stops the music; Resume later re-anchors initialNoteTime to wherever the
            // music stands.
            if(Input.GetKeyDown(KeyCode.Escape)) {
                bgm.Pause();
                pausePanel.SetActive(true);
                pause = true;
            }
            // All notes in nextNotes share one launch time, so checking the first is enough. Each
            // is shown, its NoteController's Go coroutine is started, and it is removed from the
            // not-launched list before the next group is found.
            if (!finished && nextNotes[0].launchTime + initialNoteTime - AudioSettings.dspTime <= 0) {
                for (int i=0;i<nextNotes.Length;i++) {
                    if (nextNotes[i].instance==null) {
                        Debug.LogError(String.Format("note{0} has been Destroyed!\nlaunch:",nextNotes[i].id)
                                        +String.Format("{0} now:{1}",nextNotes[0].launchTime+initialNoteTime , AudioSettings.dspTime));
                    }
                    nextNotes[i].instance.SetActive(true);
                    nextNotes[i].instance.GetComponent<NoteController>().StartCoroutine("Go");
                    notesList_notLaunched.Remove(nextNotes[i]);
                    nextNotes[i].isLaunched=true;
                }
                nextNotes=GetNextNotes();
                if (nextNotes.Length==0) {
                    finished=true;
                }
            }
            // Hit times are checked in notesList order, one per frame; with autoplay on, each
            // passed note sounds the woodblock.
            if (passedNoteCount<notesList.Count && initialNoteTime + notesList[passedNoteCount].time - AudioSettings.dspTime <= 0) {
                if (autoPlay) {
                    se[0].Play();
                }
                passedNoteCount++;
            }
            // F10キーでオートプレイON/OFF(debugで利用)
            if (Input.GetKeyDown(KeyCode.F10)) {
                autoPlay=!autoPlay;
                Debug.Log(String.Format("autoPlay:{0}",autoPlay));
            }
        }
    }

    /// <summary>
    /// Picks a prefab from type and row: type 2 uses longNote on either row, and types 0 and 1 use
    /// the row's first or second tap note. Type 4 uses downNote only on the lower row, and type 3
    /// uses upNote only on the upper row; any other pairing gets a new empty GameObject. The
    /// instance spawns at the gate's point and is returned inactive.
    /// </summary>
    GameObject Instantiate_Note(Note note) {
        GameObject prefab = null;
        if(note.type == 2) {
            prefab = longNote;
        }else if(note.gate < 4) {
            // 下レーン
            if(note.type == 0) {
                prefab = floorNote1;
            } else if(note.type == 1) {
                prefab = floorNote2;
            } else if (note.type==4) {
                prefab = downNote;
            }
        } else {
            // 上レーン
            if(note.type == 0) {
                prefab = skyNote1;
            } else if(note.type == 1) {
                prefab = skyNote2;
            } else if (note.type==3) {
                prefab = upNote;
            }
        }
        if (prefab==null) {
            prefab=new GameObject();
        }
        GameObject noteObject = Instantiate(prefab, instantiatePos[note.gate], Quaternion.identity);
        // NoteController gets the travel time, the waypoint path (null when there is none) and
        // this director.
        noteObject.GetComponent<NoteController>().sec = note.scrollTime;
        noteObject.GetComponent<NoteController>().motionProperty = note.motionProperty;
        noteObject.GetComponent<NoteController>().gameDirector = GetComponent<GameDirector>();
        // Long notes also pass their hold length, gate, travel time and hit time, the last as an
        // absolute DSP time, to LongNoteController.
        if(note.type == 2){
            noteObject.GetComponent<NoteController>().type = note.type;
            noteObject.GetComponent<LongNoteController>().beat = note.longBeatNum;
            noteObject.GetComponent<LongNoteController>().gate = note.gate;
            noteObject.GetComponent<LongNoteController>().scrollTime = note.scrollTime;
            noteObject.GetComponent<LongNoteController>().gameDirector = GetComponent<GameDirector>();
            noteObject.GetComponent<LongNoteController>().judgeTiming = note.time + initialNoteTime;
            
        }
        noteObject.SetActive(false);

        return noteObject;
    }

    // 途中から
    Note[] GetNextNotes()
    {
        // Returns every not-launched note at the smallest remaining launch gap, past or future.
        // The first loop only seeds the minimum with a positive gap, and the second lowers it to
        // the true minimum. Launch times 1.0, 1.0 and 1.5 return the first two; an empty list
        // returns an empty array.
        double leastTimeDiff = 0;
        double nowAudioTime = AudioSettings.dspTime;
        List<Note> tempNotes = new List<Note>();
 
        for (int i = 0; i < notesList_notLaunched.Count; i++)
        {
 
            double tempTimeDiff = notesList_notLaunched[i].launchTime + initialNoteTime - nowAudioTime;
 
            if (tempTimeDiff > 0)
            {
                leastTimeDiff = tempTimeDiff; break;
            }
 
        }
        for (int i = 0; i < notesList_notLaunched.Count; i++)
        {
 
            double tempTimeDiff = notesList_notLaunched[i].launchTime + initialNoteTime - nowAudioTime;
 
 
            if (tempTimeDiff < leastTimeDiff)
            {
                leastTimeDiff = tempTimeDiff;
            }
 
        }
        for (int i = 0; i < notesList_notLaunched.Count; i++)
        {
 
            // Exact equality holds for notes with equal launch times because each gap is computed
            // from the same now value.
            if (notesList_notLaunched[i].launchTime + initialNoteTime - nowAudioTime == leastTimeDiff)
            {
                tempNotes.Add(notesList_notLaunched[i]);
            }
        }
 
        Note[] retNotes=new Note[tempNotes.Count];
        for (int i=0; i<tempNotes.Count;i++)
        {
            retNotes[i]=tempNotes[i];
        }
 
        return retNotes;
    }

    /// <summary>
    /// Tallies one judgment: perfect, great and good add 100, 98 and 50 points and extend the
    /// combo, while bad and miss add nothing and reset it. A timing of "fast" or "late" is counted
    /// separately, and any other string is ignored.
    /// </summary>
    public void UpdateScore(string judge, string timing)
    {
        if (judge == "perfect") {
            actualScore+=perfectScore;
            perfectCount++;
            combo++;
        }else if (judge == "great") {
            actualScore += greatScore;
            greatCount++;
            combo++;
        }else if (judge == "good") {
            actualScore += goodScore;
            goodCount++;
            combo++;
        }else if (judge == "bad") {
            badCount++;
            combo = 0;
        }else if (judge == "miss") {
            missCount++;
            combo = 0;
        }
        if (timing == "fast") {
            fastCount++;
        }else if (timing == "late") {
            lateCount++;
        }
        if (combo > maxCombo) {maxCombo = combo;}

        // Scales earned points to a million: 980 points out of a 1000-point maximum give 980000.
        score = (int)(1000000f / totalscore * actualScore);
        

    }
    /// <summary>
    /// Returns the text between each opening symbol and the next closing one, in order and without
    /// nesting; an unclosed opening at the end is dropped. Example: "(0;0;80)()(1;2;3)" with "()"
    /// gives "0;0;80", "" and "1;2;3". A symbol string whose length is not two returns one empty
    /// string.
    /// </summary>
    private string[] extract(string str, string symbol) {
        if (symbol.Length!=2) {return new string[]{""};}
        var list = new List<string>();
        for (int i=0; i<str.Length;i++) {

            if(str[i]==symbol[0]) {
                i++;
                string temp = "";
                for (int j=i;j<str.Length;j++) {
                    if (str[j]==symbol[1]) {
                        list.Add(temp);
                        break;
                    }
                    temp += str[j].ToString();
                    // i moves with j so that the outer loop resumes after the closing symbol.
                    i++;
                }
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Loads the song as MPEG through UnityWebRequest, from a local file URI or, for a downloaded
    /// player chart, from the chart's URL, then schedules it on the DSP clock. On failure the error
    /// is logged and the source's clip is left unchanged.
    /// </summary>
    IEnumerator PlayBGM(string path)
    {
        bgm = GameObject.Find("Audio").GetComponent<AudioSource>();
        AudioClip music;
        string uri="file:///" + path;
        if(GameData.playerChartMode) { 
            uri = GameData.chart.wavURL;
        }
        using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
        {
            yield return www.SendWebRequest();
            if(www.result != UnityWebRequest.Result.Success) {
                Debug.Log(www.error);
            } else {
                music = DownloadHandlerAudioClip.GetContent(www);
                bgm.clip = music;
            }
        }
        
        if (GameData.debugMode) {
            // In debug mode the music starts bgmStartTime seconds into the track.
            bgm.time=GameData.bgmStartTime;
        }
        // The music begins at initialNoteTime + offset, keeping the chart-to-music relation set in
        // Start.
        bgm.PlayScheduled(initialNoteTime+offset);
        bgm.volume = songVol * SaveDataManager.saveData.settings.bgmVol;
    }

    // リトライorポーズ解除
    public void Resume() {
        double now = AudioSettings.dspTime;
        // Solves for initialNoteTime = now - offset - bgm.time + the length of startMeasure
        // measures. This puts the music's zero point, now - bgm.time, back at initialNoteTime +
        // offset, moved by any measures skipped in debug. Example: now 50, bgm.time 10, offset
        // -0.76 and startMeasure 0 give 40.76.
        initialNoteTime += now - (initialNoteTime + offset) - bgm.time + 60*beat * GameData.startMeasure / bpm;
        bgm.Play();
        pausePanel.SetActive(false);
        pause=false;
    }
    /// <summary>
    /// Reloads the game scene so that Start parses the chart again.
    /// </summary>
    public void Retry() {
        SceneManager.LoadScene("GameScene3D");
    }
    /// <summary>
    /// Returns to the screen matching the mode: chart editor, editor home, player chart list or
    /// song selection.
    /// </summary>
    public void Quit() {
        if (GameData.editMode) {
            if (GameData.restricted_ChartEditor) {SceneManager.LoadScene("ChartMakerScene_restricted");}
            else {SceneManager.LoadScene("ChartMakerScene");}
        } else if (GameData.testPlay) {
            SceneManager.LoadScene("ChartMaker_Home");
        } else if (GameData.playerChartMode) {
            SceneManager.LoadScene("PlayerChartSelectScene");
        } else {
            SceneManager.LoadScene("SongSelectionScene");
        }
    }
}
/// <summary>
/// One parsed chart note together with its runtime state.
/// </summary>
public class Note
{
    public int id;
    /// <summary>
    /// Hit time in seconds from initialNoteTime.
    /// </summary>
    public double time;
    /// <summary>
    /// Seconds of travel from spawn to the judgment point.
    /// </summary>
    public float scrollTime = 1f;
    /// <summary>
    /// Hold tick times on the same scale as time; set only for long notes.
    /// </summary>
    public double[] longNoteTimes;
    /// <summary>
    /// 0-based: 0 and 1 are taps, 2 is long, 3 is up and 4 is down, as chosen in Instantiate_Note.
    /// </summary>
    public int type;
    /// <summary>
    /// Gates 0–3 are the lower row and 4–7 the upper row.
    /// </summary>
    public int gate;
    public int launchNum;
    public bool judge;
    public string fast_or_late="";
    public GameObject instance;
    /// <summary>
    /// Hit time minus scrollTime.
    /// </summary>
    public double launchTime;
    
    // arrowsのMotionProperty
    // {~}が無い場合にはnull
    public Vector3[] motionProperty;
    /// <summary>
    /// Hold length in beats, taken from a long note's braces.
    /// </summary>
    public float longBeatNum;
    /// <summary>
    /// Set when Update launches the note.
    /// </summary>
    public bool isLaunched;
}
