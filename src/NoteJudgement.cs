/*
 * Judges the player's input against the chart held in GameDirector. Each frame Update walks the 8
 * gates (0–3 lower lane, 4–7 upper) and looks at each gate's current note through the _gateNoteNum
 * cursor. It switches the active lane when a type 3 or 4 note reaches its time and scores a miss
 * once a note is 0.125 s late. Key presses on the four lanes go to Judge, which picks the gate and
 * timing grade. JudgeNoteType then finishes tap notes, starts Judge_long for hold ticks, or starts
 * JudgeSimul for lane-switch notes that also need Space; each path that finishes a note advances
 * both the gate cursor and _noteNum.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Serialization;

public class NoteJudgement : MonoBehaviour
{
    [FormerlySerializedAs("gamedirector")] public GameDirector gameDirector;
    [FormerlySerializedAs("uimanager")] public UImanager uiManager;

    /// <summary>
    /// Per-gate index of the next unfinished note in gameDirector.notes; it is static, so all
    /// instances share it, and Start resets it.
    /// </summary>
    static int[] _gateNoteNum = new int[8];

    /// <summary>
    /// Index into notesList of the current note, capped at Count − 1 so Judge can always read its
    /// type.
    /// </summary>
    public int _noteNum;

    public double lastSpaceJudgeTime; // 同時押しを通したときの最終判定時刻
    double _lastSpaceKeyDownTime;

    const double PermissionTime = 0.05;
    const double PermissionSimulTime = 0.05;

    /// <summary>
    /// Keys at index i and i + 4 form one lane pair; GetKeyDown and GetKey accept either key of a
    /// pair for that lane.
    /// </summary>
    readonly string[] keytype0 = { "d", "f", "j", "k", "e", "r", "u", "i" };
    readonly string[] keytype1 = { "a", "f", "j", ";", "q", "r", "u", "p" };

    private string[] _keys;

    /*
     *  lane状態 上レーンなら「1」下レーンなら「0」
     */
    public int isLaneUp;
    public int keyType;
    public bool isLaneChanged;

    // Start is called before the first frame update
    private void Start()
    {
        if (SaveDataManager.saveData.settings.isKeyTypeDefault)
        {
            _keys = keytype0;
        }
        else
        {
            _keys = keytype1;
        }

        for (int i = 0; i < 8; ++i)
        {
            _gateNoteNum[i] = 0;
        }
        _noteNum = 0;
    }

    // Update is called once per frame
    private void Update()
    {
        // Cleared every frame so it reports a lane change only on the frame the change happened.
        isLaneChanged = false;
        Debug.Log($"isLaneUp = {isLaneUp}");
        if (gameDirector.pause == false)
        {
            if (Input.GetKeyDown(KeyCode.Space))
            {
                _lastSpaceKeyDownTime = AudioSettings.dspTime;
            }

            for (int i = 0; i < 8; i++)
            {
                if (gameDirector.notes[i, _gateNoteNum[i]] != null)
                {
                    // 譜面ノーツ判定時刻 - 現在時刻 = この値>0ならまだ過ぎていない、 この値<0ならもう過ぎている
                    double passed_time = AudioSettings.dspTime - gameDirector.initialNoteTime -
                                         gameDirector.notes[i, _gateNoteNum[i]].time;

                    // Lane state follows the note at its scheduled time: type 3 sets the upper
                    // lane, type 4 the lower lane, and other types keep the current lane.
                    if (passed_time >= 0)
                    {
                        int previousLane = isLaneUp;

                        isLaneUp = gameDirector.notes[i, _gateNoteNum[i]].type switch
                        {
                            3 => 1,
                            4 => 0,
                            _ => isLaneUp,
                        };

                        isLaneChanged = previousLane != isLaneUp;
                    }

                    // A missed type 2 note still goes through Judge_long, which marks it judged
                    // and scores its ticks before advancing; other types advance at once.
                    if (passed_time >= 0.125f && gameDirector.notes[i, _gateNoteNum[i]].judge == false)
                    {
                        uiManager.Judgement(i, "miss");
                        gameDirector.UpdateScore("miss", "");

                        if (gameDirector.notes[i, _gateNoteNum[i]].type == 2)
                        {
                            StartCoroutine(Judge_long(i));
                        }
                        else
                        {
                            _gateNoteNum[i]++;
                            if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                        }
                    }
                }

                // Only the four lane indices are polled here; Judge maps each one to a lower or
                // upper gate.
                if (i < 4 && GetKeyDown(_keys[i]))
                {
                    Judge(i);
                }
            }
        }
    }

    private bool GetKeyDown(string str)
    {
        if (str == _keys[0] || str == _keys[4])
        {
            // e.g. with the default keys, pressing either "d" or "e" reports lane 0.
            return Input.GetKeyDown(_keys[0]) || Input.GetKeyDown(_keys[4]);
        }
        else if (str == _keys[1] || str == _keys[5])
        {
            return Input.GetKeyDown(_keys[1]) || Input.GetKeyDown(_keys[5]);
        }
        else if (str == _keys[2] || str == _keys[6])
        {
            return Input.GetKeyDown(_keys[2]) || Input.GetKeyDown(_keys[6]);
        }
        else if (str == _keys[3] || str == _keys[7])
        {
            return Input.GetKeyDown(_keys[3]) || Input.GetKeyDown(_keys[7]);
        }
        else
        {
            return false;
        }
    }

    private bool GetKey(string str)
    {
        if (str == _keys[0] || str == _keys[4])
        {
            return Input.GetKey(_keys[0]) || Input.GetKey(_keys[4]);
        }
        else if (str == _keys[1] || str == _keys[5])
        {
            return Input.GetKey(_keys[1]) || Input.GetKey(_keys[5]);
        }
        else if (str == _keys[2] || str == _keys[6])
        {
            return Input.GetKey(_keys[2]) || Input.GetKey(_keys[6]);
        }
        else if (str == _keys[3] || str == _keys[7])
        {
            return Input.GetKey(_keys[3]) || Input.GetKey(_keys[7]);
        }
        else
        {
            return false;
        }
    }

    private void Judge(int x)
    {
        // The global current note decides the lane: type 3 forces upper, type 4 forces lower, and
        // otherwise isLaneUp chooses; e.g. lane 2 with isLaneUp 1 gives gate 6.
        x = gameDirector.notesList[_noteNum].type switch
        {
            3 => x % 4 + 4,
            4 => x % 4,
            _ => x % 4 + 4 * isLaneUp,
        };

        Debug.Log($"x={x}");

        if (gameDirector.notes[x, _gateNoteNum[x]] == null)
        {
            return;
        }

        if (gameDirector.notes[x, _gateNoteNum[x]].judge == true)
        {
            return;
        }

        // A positive value means the press is early, e.g. pressing 0.05 s before the note gives
        // 0.05, which is marked "fast" and graded great.
        double noteTime = gameDirector.initialNoteTime
                          - AudioSettings.dspTime
                          + gameDirector.notes[x, _gateNoteNum[x]].time;

        if (noteTime > 0.033)
        {
            gameDirector.notes[x, _gateNoteNum[x]].fast_or_late = "fast";
        }
        else if (noteTime < -0.033)
        {
            gameDirector.notes[x, _gateNoteNum[x]].fast_or_late = "late";
        }

        double absTime = Math.Abs(noteTime);
        // At 0.125 s or more no case matches, so the press is ignored and the note stays.
        switch (absTime)
        {
            case <= 0.033:
                JudgeNoteType(x, "perfect");
                break;
            case <= 0.066:
                JudgeNoteType(x, "great");
                break;
            case < 0.1:
                JudgeNoteType(x, "good");
                break;
            case < 0.125:
                JudgeNoteType(x, "bad");
                break;
        }
    }

    private void JudgeNoteType(int x, string judge)
    {
        // Lane-switch notes change the lane at once but wait on JudgeSimul for their score.
        if (gameDirector.notes[x, _gateNoteNum[x]].type == 3)
        {
            isLaneUp = 1;
            isLaneChanged = true;
            StartCoroutine(JudgeSimul(x, judge));
        }
        else if (gameDirector.notes[x, _gateNoteNum[x]].type == 4)
        {
            isLaneUp = 0;
            isLaneChanged = true;
            StartCoroutine(JudgeSimul(x, judge));
        }
        else if (gameDirector.notes[x, _gateNoteNum[x]].type == 2)
        {
            // The hold head is scored and marked judged, but its object is kept; Judge_long
            // advances the cursors after the last tick.
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            StartCoroutine(Judge_long(x));
        }
        else if (gameDirector.notes[x, _gateNoteNum[x]].type == 0)
        {
            // A tap note's object is destroyed and both cursors move on; a type other than 0, 2, 3
            // or 4 matches no branch and is left unjudged.
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
            _gateNoteNum[x]++;
        }
    }

    private IEnumerator Judge_long(int x)
    {
        int longBeatNum = 0;
        // Marking the note judged first stops Update's miss check from firing again while ticks
        // are pending.
        gameDirector.notes[x, _gateNoteNum[x]].judge = true;

        while (longBeatNum < gameDirector.notes[x, _gateNoteNum[x]].longNoteTimes.Length)
        {
            double judgeTime = gameDirector.initialNoteTime +
                                gameDirector.notes[x, _gateNoteNum[x]].longNoteTimes[longBeatNum];

            // At most one tick is scored per frame: perfect if the lane key is held when the
            // tick's time has passed, miss otherwise.
            if (AudioSettings.dspTime > judgeTime)
            {
                if (GetKey(_keys[x]))
                {
                    gameDirector.UpdateScore("perfect", "");
                    uiManager.Judgement(x, "perfect");
                }
                else
                {
                    gameDirector.UpdateScore("miss", "");
                    uiManager.Judgement(x, "miss");
                }
                longBeatNum++;
            }

            yield return null;
        }

        if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
        _gateNoteNum[x]++;

        yield return null;
    }

    private IEnumerator JudgeSimul(int x, string judge)
    {
        // Accepted at once if Space was pressed, or a lane-switch note was judged, within the last
        // 0.05 s.
        if (AudioSettings.dspTime - _lastSpaceKeyDownTime <= PermissionSimulTime
            || AudioSettings.dspTime - lastSpaceJudgeTime <= PermissionSimulTime)
        {
            gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
            uiManager.Judgement(x, judge);
            Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
            gameDirector.notes[x, _gateNoteNum[x]].judge = true;
            if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
            _gateNoteNum[x]++;
        }
        else
        {
            double timer = 0;

            while (true)
            {
                // Otherwise it waits up to 0.05 s of frame time for Space: a press keeps the
                // earned grade, while a timeout lowers it to good.
                timer += Time.deltaTime;

                if (timer > PermissionSimulTime)
                {
                    // If the note object has not launched yet, the note is left unjudged and the
                    // wait ends.
                    if (gameDirector.notes[x, _gateNoteNum[x]].isLaunched == false)
                    {
                        Debug.LogError("未発進のノーツをDestoryしようとした");
                        break;
                    }

                    gameDirector.UpdateScore("good", gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
                    uiManager.Judgement(x, "good");
                    Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
                    gameDirector.notes[x, _gateNoteNum[x]].judge = true;
                    if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                    _gateNoteNum[x]++;
                    break;
                }

                if (Input.GetKeyDown(KeyCode.Space))
                {
                    gameDirector.UpdateScore(judge, gameDirector.notes[x, _gateNoteNum[x]].fast_or_late);
                    uiManager.Judgement(x, judge);
                    Destroy(gameDirector.notes[x, _gateNoteNum[x]].instance);
                    gameDirector.notes[x, _gateNoteNum[x]].judge = true;
                    if (_noteNum < gameDirector.notesList.Count - 1) _noteNum++;
                    _gateNoteNum[x]++;
                    break;
                }

                yield return null;
            }
        }
    }
}
