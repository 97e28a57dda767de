/*
 * Draws the play screen's lane lights, judge line, camera pose and judgement text for eight lanes
 * in two rows of four, lower 0..3 and upper 4..7, both played with D, F, J and K. Each frame
 * Update reads the gate of the next note to pick the row, and on a change starts coroutines that
 * fade the old row's lights, crossfade the judge line materials and move the camera. Running
 * coroutine handles are kept in fields so a later change can stop them. Judgement shows one lane's
 * result with the score and combo taken from gameDirector.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.IO;
using UnityEngine.Serialization;


public class UImanager : MonoBehaviour
{
    public GameDirector gameDirector;
    public Camera mainCamera;
    public NoteJudgement noteJudgement;

    public TextMeshProUGUI Score;
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Composer;
    public TextMeshProUGUI Illustrator;
    public TextMeshProUGUI ChartEditor;
    /// <summary>
    /// One judgement text per lane, indexed 0..7 like lanes and Judges.
    /// </summary>
    public TextMeshProUGUI[] judgeTexts = new TextMeshProUGUI[8];
    public TextMeshProUGUI Combo;


    public UnityEngine.UI.Image Jacket;
    private Sprite Jacket_sprite;
    /// <summary>
    /// Lane floor renderers filled in Start; their material's _MainColor shows the lane's
    /// brightness.
    /// </summary>
    private MeshRenderer[] mr = new MeshRenderer[8];

    private Renderer[] judgeRen = new Renderer[8];
    private SpriteRenderer sr;
    public GameObject[] lanes;
    public GameObject[] Judges;


    public Material TopJudgeLineMatl;
    public Material BottomJudgeMatl;

    Vector3[] JudgePos = new Vector3[8];


    /// <summary>
    /// Per-lane brightness from 0 to 1, used as the blend from color1 (unlit) to color2 (lit).
    /// </summary>
    private float[] lightval=new float[8];
    private float[] judgeLightval=new float[8];
    /// <summary>
    /// Key for each lane; lanes i and i+4 share a key, and TopOrBottom decides which of the two a
    /// press lights.
    /// </summary>
    private KeyCode[] keys = new KeyCode[8];
    /// <summary>
    /// Judge line crossfade from 0 to 1: 0 shows the bottom line material, 1 the top one.
    /// </summary>
    private float judgeLineval;

    [ColorUsage(true, true)]
    public Color color1;

    [ColorUsage(true, true)]
    public Color color2;
    private Color[] colors = new Color[8];

    /// <summary>
    /// False while the lower lanes 0..3 take input, true for the upper lanes 4..7.
    /// </summary>
    public bool TopOrBottom;
    public Shader EmissionShader;
    /// <summary>
    /// Camera pose blend: 1 is the top pose, 0 the bottom pose.
    /// </summary>
    [FormerlySerializedAs("p")] public float cameraBlend;
    public Coroutine floorLight;
    /// <summary>
    /// Running fade-out per lane, kept so a new key press can stop it.
    /// </summary>
    private Coroutine[] floorLightOff = new Coroutine[8];
    public Coroutine judgeLine;
    public Coroutine cameraMove;
    /// <summary>
    /// Seconds left before each lane's judgement text is cleared.
    /// </summary>
    private float[] judgeDestroyCount = new float[8];
    private Vector3 cameraPos_top = new Vector3(0, 0.5f, -4.5f);
    private Vector3 cameraPos_bottom = new Vector3(0, -0.5f, -4.5f);
    private Vector3 cameraRot_top = new Vector3(6, 0, 0);
    private Vector3 cameraRot_bottom = new Vector3(-6, 0, 0);

    /// <summary>
    /// Sets every lane to unlit, clears the judgement texts, starts on the lower row with the
    /// bottom judge line shown, and fills the song info and jacket from gameDirector.
    /// </summary>
    void Start()
    {
        for (int i = 0; i < 8; i++)
        {
            mr[i] = lanes[i].GetComponent<MeshRenderer>();
            lightval[i] = 0;
            colors[i] = color1;
            mr[i].material.SetColor("_MainColor", color1);

            judgeLightval[i] = 0;

            judgeRen[i] = Judges[i].GetComponent<Renderer>();
            judgeTexts[i].text = "";
            judgeDestroyCount[i] = 0;
        }
        judgeLineval = 0;

        TopJudgeLineMatl.SetFloat("_Switch", 0);
        BottomJudgeMatl.SetFloat("_Switch", 1);
        TopOrBottom = false;

        // Blend 1 matches the lower row, whose switch runs CameraMoveUp toward 1.
        cameraBlend = 1f;
        keys[0] = KeyCode.D;
        keys[1] = KeyCode.F;
        keys[2] = KeyCode.J;
        keys[3] = KeyCode.K;
        keys[4] = KeyCode.D;
        keys[5] = KeyCode.F;
        keys[6] = KeyCode.J;
        keys[7] = KeyCode.K;

        Title.text = gameDirector.title;
        Composer.text = gameDirector.composer;
        Illustrator.text = gameDirector.illustrator;
        ChartEditor.text = gameDirector.chartEditor;
        Jacket.sprite = ReadTexture(gameDirector.pngPath);

        JudgePos[0] = new Vector3(-1.5f, -0.3f, 0);
        JudgePos[1] = new Vector3(-0.5f, -0.3f, 0);
        JudgePos[2] = new Vector3(0.5f, -0.3f, 0);
        JudgePos[3] = new Vector3(1.5f, -0.3f, 0);
        JudgePos[4] = new Vector3(-1.5f, 0.3f, 0);
        JudgePos[5] = new Vector3(-0.5f, 0.3f, 0);
        JudgePos[6] = new Vector3(0.5f, 0.3f, 0);
        JudgePos[7] = new Vector3(1.5f, 0.3f, 0);

    }

    void Update()
    {
        bool nextIsTop = false;

        // nextIsTop is true when the next note to judge has gate / 4 == 1 (integer division, so gate
        // 4..7), which sends the view to the upper lanes. The index stops at the last note, so
        // nextIsTop then keeps that note's row.
        if (noteJudgement._noteNum < gameDirector.notesList.Count)
        {
            nextIsTop = gameDirector.notesList[noteJudgement._noteNum].gate / 4 == 1;
        }
        // floor light on/off
        // press
        if (Input.GetKeyDown(KeyCode.D) && !TopOrBottom)
        {
            StartCoroutine(FloorLightOn(0));
            // The lane's fade-out is stopped, so a key pressed again while it runs lights the lane up
            // again; the fade-in stops by itself when the key is let go.
            if (floorLightOff[0] != null) StopCoroutine(floorLightOff[0]);
        }
        if (Input.GetKeyUp(KeyCode.D) && !TopOrBottom)
        {
            floorLightOff[0] = StartCoroutine(FloorLightOff(0));
            StopCoroutine(FloorLightOn(0));
        }

        if (Input.GetKeyDown(KeyCode.F) && !TopOrBottom)
        {
            StartCoroutine(FloorLightOn(1));
            if (floorLightOff[1] != null) StopCoroutine(floorLightOff[1]);
        }
        if (Input.GetKeyUp(KeyCode.F) && !TopOrBottom)
        {
            floorLightOff[1] = StartCoroutine(FloorLightOff(1));
            StopCoroutine(FloorLightOn(1));
        }

        if (Input.GetKeyDown(KeyCode.J) && !TopOrBottom)
        {
            StartCoroutine(FloorLightOn(2));
            if (floorLightOff[2] != null) StopCoroutine(floorLightOff[2]);
        }
        if (Input.GetKeyUp(KeyCode.J) && !TopOrBottom)
        {
            floorLightOff[2] = StartCoroutine(FloorLightOff(2));
            StopCoroutine(FloorLightOn(2));
        }

        if (Input.GetKeyDown(KeyCode.K) && !TopOrBottom)
        {
            StartCoroutine(FloorLightOn(3));
            if (floorLightOff[3] != null) StopCoroutine(floorLightOff[3]);
        }
        if (Input.GetKeyUp(KeyCode.K) && !TopOrBottom)
        {
            floorLightOff[3] = StartCoroutine(FloorLightOff(3));
            StopCoroutine(FloorLightOn(3));
        }
        if (Input.GetKeyDown(KeyCode.D) && TopOrBottom)
        {
            StartCoroutine(FloorLightOn(4));
            if (floorLightOff[4] != null) StopCoroutine(floorLightOff[4]);
        }
        if (Input.GetKeyUp(KeyCode.D) && TopOrBottom)
        {
            floorLightOff[4] = StartCoroutine(FloorLightOff(4));
            StopCoroutine(FloorLightOn(4));
        }

        if (Input.GetKeyDown(KeyCode.F) && TopOrBottom)
        {
            StartCoroutine(FloorLightOn(5));
            if (floorLightOff[5] != null) StopCoroutine(floorLightOff[5]);
        }
        if (Input.GetKeyUp(KeyCode.F) && TopOrBottom)
        {
            floorLightOff[5] = StartCoroutine(FloorLightOff(5));
            StopCoroutine(FloorLightOn(5));
        }

        if (Input.GetKeyDown(KeyCode.J) && TopOrBottom)
        {
            StartCoroutine(FloorLightOn(6));
            if (floorLightOff[6] != null) StopCoroutine(floorLightOff[6]);
        }
        if (Input.GetKeyUp(KeyCode.J) && TopOrBottom)
        {
            floorLightOff[6] = StartCoroutine(FloorLightOff(6));
            StopCoroutine(FloorLightOn(6));
        }

        if (Input.GetKeyDown(KeyCode.K) && TopOrBottom)
        {
            StartCoroutine(FloorLightOn(7));
            if (floorLightOff[7] != null) StopCoroutine(floorLightOff[7]);
        }
        if (Input.GetKeyUp(KeyCode.K) && TopOrBottom)
        {
            floorLightOff[7] = StartCoroutine(FloorLightOff(7));
            StopCoroutine(FloorLightOn(7));
        }

        // Switching to the upper lanes fades the lower lanes, crossfades the judge line to the top
        // and moves the camera blend toward 0; any earlier judge line or camera run is stopped
        // first so it does not keep pulling the other way.
        if (nextIsTop && !TopOrBottom)
        {
            TopOrBottom = true;
            if (floorLight != null)
            {
                StopCoroutine(floorLight);
            }
            for(int i = 0; i < 4;i++)
            {
                floorLight = StartCoroutine(FloorLightOff(i));
            }
            
            if (judgeLine != null)
            {
                StopCoroutine(judgeLine);
            }
            judgeLine = StartCoroutine(UpJudgeLine());

            if (cameraMove != null)
            {
                StopCoroutine(cameraMove);
            }
            cameraMove = StartCoroutine(CameraMoveDown());
        }
        else if (!nextIsTop && TopOrBottom)
        {
            // Mirror of the branch above, for going back to the lower lanes.
            TopOrBottom = false;
            if (floorLight != null)
            {
                StopCoroutine(floorLight);
            }
            for (int i = 4; i < 8; i++)
            {
                floorLight = StartCoroutine(FloorLightOff(i));
            }
            
            if (judgeLine != null)
            {
                StopCoroutine(judgeLine);
            }
            judgeLine = StartCoroutine(DownJudgeLine());

            if (cameraMove != null)
            {
                StopCoroutine(cameraMove);
            }
            cameraMove = StartCoroutine(CameraMoveUp());
            Debug.Log(TopOrBottom);

        }

        Debug.Log("p=" + cameraBlend);
    }

    private IEnumerator CameraMoveUp()
    {
        while(cameraBlend <1f)
        {
            // Step 0.06 per frame, about 17 frames from 0 to 1; cameraBlend may go past 1 (or below 0 on the
            // way down) by up to one step.
            cameraBlend += 0.06f;
            
            // The eased blend x^(1/5) moves most in the first frames: cameraBlend 0.5 gives
            // 0.5^0.2 ≈ 0.87 of the way to the top pose.
            mainCamera.transform.position = Vector3.Lerp(cameraPos_bottom, cameraPos_top, gammacorrect(5, cameraBlend));
            mainCamera.transform.rotation = Quaternion.Euler(Vector3.Lerp(cameraRot_bottom, cameraRot_top, gammacorrect(5, cameraBlend)));
            yield return null;
        }
    }

    private IEnumerator CameraMoveDown()
    {
        while(cameraBlend>0)
        {
            cameraBlend -= 0.06f;
            
            // Uses the mirrored curve 1 − (1 − x)^(1/5), so the first steps down move most: blend
            // 0.94 gives 1 − 0.06^0.2 ≈ 0.43.
            mainCamera.transform.position = Vector3.Lerp(cameraPos_bottom, cameraPos_top, gammacorrect_rot(5, cameraBlend));
            mainCamera.transform.rotation = Quaternion.Euler(Vector3.Lerp(cameraRot_bottom, cameraRot_top, gammacorrect_rot(5, cameraBlend)));
            yield return null;
        }
    }




    //----------------判定ごとの判定演出------------------

    public void Judgement(int x, string judge)
    {
        // x is the lane 0..7. perfect, great and good show the text, the score and a combo of 2 or
        // more; bad clears the combo; miss clears it without the floor flash; any other string
        // does nothing. Each shown result starts destroyJudge, which clears the text after 0.3 s.
        switch (judge)
        {
            case "perfect":
                judgeTexts[x].text = "PERFECT";
                this.Score.text = gameDirector.score.ToString();

                // A combo of 0 or 1 leaves the combo text as it was.
                if (gameDirector.combo >= 2)
                {
                    Combo.text = gameDirector.combo.ToString();
                }
                StartCoroutine(FloorJudgeLightOn(x));
                StartCoroutine(destroyJudge(x));
                

                break;

            case "great":
                judgeTexts[x].text = "GREAT";
                this.Score.text = gameDirector.score.ToString();

                if (gameDirector.combo >= 2)
                {
                    Combo.text = gameDirector.combo.ToString();
                }
                StartCoroutine(FloorJudgeLightOn(x));
                StartCoroutine(destroyJudge(x));
                break;

            case "good":
                judgeTexts[x].text = "GOOD";
                this.Score.text = gameDirector.score.ToString();

                if (gameDirector.combo >= 2)
                {
                    Combo.text = gameDirector.combo.ToString();
                }
                StartCoroutine(FloorJudgeLightOn(x));
                StartCoroutine(destroyJudge(x));
                break;

            case "bad":
                judgeTexts[x].text = "BAD";
                this.Score.text = gameDirector.score.ToString();

                this.Combo.text = "";
                StartCoroutine(FloorJudgeLightOn(x));
                StartCoroutine(destroyJudge(x));
                break;

            case "miss":
                judgeTexts[x].text = "MISS";

                this.Score.text = gameDirector.score.ToString();

                this.Combo.text = "";
                StartCoroutine(destroyJudge(x));
                break;

            default:
                break;

        }
    }

    /// <summary>
    /// Reads the whole file and decodes it into a sprite with a bottom-left pivot; used for the
    /// jacket picture.
    /// </summary>
    private Sprite ReadTexture(string path)
    {
        // バイナリファイルを開く
        BinaryReader binaryReader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
        byte[] dat = binaryReader.ReadBytes((int)binaryReader.BaseStream.Length);
        binaryReader.Close();

        // LoadImageが画像(PNGでもJPEGでも)の大きさに合わせる
        Texture2D texture = new Texture2D(2, 2);
        texture.LoadImage(dat);
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.zero);
    }

    private IEnumerator FloorLightOn(int i)
    {
        // Brightens by 0.1 per frame while the key is still held, about 10 frames from 0 to 1;
        // letting go ends the loop where it stands.
        while (lightval[i] < 1f && Input.GetKey(keys[i]))
        {
            lightval[i] += 0.1f;

            mr[i].material.SetColor("_MainColor", Vector4.Lerp(color1, color2, lightval[i]));

            yield return null;
        }
    }

    private IEnumerator FloorLightOff(int i)
    {
        // Dims by 0.1 per frame until 0; Vector4.Lerp clamps, so a step below 0 still gives
        // color1.
        while (lightval[i] > 0)
        {
            lightval[i] -= 0.1f;

            mr[i].material.SetColor("_MainColor", Vector4.Lerp(color1, color2, lightval[i]));
            yield return null;
        }
    }

    private IEnumerator FloorJudgeLightOn(int i)
    {
        // Time-based, unlike the lane fades: runs 0.25 s with _Progress = (4·elapsed)^(1/5), so
        // 0.0625 s gives 0.25^0.2 ≈ 0.76.
        float elapsed = 0f;
        while (elapsed <= 0.25f)
        {
            elapsed += Time.deltaTime;
            judgeRen[i].material.SetFloat("_Progress", gammacorrect(5f, 4f * elapsed));

            yield return null;
        }
        // The last frame can pass 0.25 s, so the value is set once more at exactly 1.
        elapsed = 0.25f;
        judgeRen[i].material.SetFloat("_Progress", gammacorrect(5, 4f * elapsed));
    }

    private IEnumerator UpJudgeLine()
    {
        // Crossfades by 0.1 per frame: the top material's _Switch rises while the bottom one falls
        // by the same amount, stopping once the value passes 1.
        while (judgeLineval <= 1f)
        {
            judgeLineval += 0.1f;

            TopJudgeLineMatl.SetFloat("_Switch", judgeLineval);
            BottomJudgeMatl.SetFloat("_Switch", 1f - judgeLineval);
            mainCamera.transform.position = Vector3.Lerp(cameraPos_bottom, cameraRot_top, judgeLineval);
            mainCamera.transform.rotation = Quaternion.Euler(Vector3.Lerp(cameraRot_bottom, cameraRot_top, judgeLineval));
            yield return null;
        }
    }

    private IEnumerator DownJudgeLine()
    {
        // Reverse of UpJudgeLine, stopping once the value drops below 0.
        while (judgeLineval >= 0f)
        {
            judgeLineval -= 0.1f;

            TopJudgeLineMatl.SetFloat("_Switch", judgeLineval);
            BottomJudgeMatl.SetFloat("_Switch", 1f - judgeLineval);
            mainCamera.transform.position = Vector3.Lerp(cameraPos_bottom, cameraRot_top, judgeLineval);
            mainCamera.transform.rotation = Quaternion.Euler(Vector3.Lerp(cameraRot_bottom, cameraRot_top, judgeLineval));
            yield return null;
        }
    }

    private IEnumerator destroyJudge(int i)
    {
        // Each judgement on the lane sets the counter back to 0.3, and the text is cleared when it
        // runs out.
        judgeDestroyCount[i] = 0.3f;
        while (judgeDestroyCount[i] > 0)
        {
            judgeDestroyCount[i] -= Time.deltaTime;
            yield return null;
        }
        judgeTexts[i].text = "";
    }

    /// <summary>
    /// Returns x^(1/gamma); with gamma 5, 0.5 gives about 0.87.
    /// </summary>
    private float gammacorrect(float gamma, float x)
    {
        return Mathf.Pow(x, 1f / gamma);
    }
    /// <summary>
    /// Mirror of gammacorrect about the centre, 1 − (1 − x)^(1/gamma), so 0.5 gives about 0.13.
    /// </summary>
    private float gammacorrect_rot(float gamma, float x)
    {
        return (-Mathf.Pow(1f - x, 1f / gamma) + 1f);
    }
}
