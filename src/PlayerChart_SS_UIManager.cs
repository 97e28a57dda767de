/*
 * Keeps the 13 plates at fixed slot positions and scrolls by changing which slot each plate
 * occupies, the offset being plateRotate. Only the plate that wraps from one end to the other gets
 * new text. Slot 6 always shows manager.selectedChart. Init must run before Jump or ScrolltoNext,
 * because it fills the arrays they index. busy is true until Init ends and during each move. Each
 * move ends by starting manager.PlayBGM for the newly selected chart.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The player-chart wheel: SS_UImanager's 13 plates over manager.charts, showing title and composer
/// only (player charts have no difficulty, score, lock or result).
/// </summary>
public class PlayerChart_SS_UIManager : MonoBehaviour
{
    List<GameObject> songPlates = new List<GameObject>();
    private TMP_Text[] song_title_txt = new TMP_Text[13];
    private TMP_Text[] author_txt = new TMP_Text[13];
    private Renderer[] songPlate_rnd = new Renderer[13];
    private Vector3[] platePos = new Vector3[13];

    public PlayerChartSelectManager manager;

    private int plateRotate = 0;

    public bool busy = true;

    public IEnumerator Init()
    {
        for (int i = 0; i < 13; i++)
        {
            songPlates.Add(GameObject.Find("song_plate (" + i + ")"));
            // Slot i's y falls by about 55.58 per slot from 335. World2Rect then divides by 52 and
            // adds 1 to y, so slot 0 lands near (-4.15, 7.44, 0).
            platePos[i] = new Vector3(-216, 335 - 55.583333333f * i, 0);

            song_title_txt[i] = songPlates[i].transform.Find("song_title").GetComponent<TMP_Text>();
            author_txt[i] = songPlates[i].transform.Find("author").GetComponent<TMP_Text>();
            songPlate_rnd[i] = songPlates[i].GetComponent<Renderer>();

            // A copy per iteration, so each listener keeps its own plate index instead of the
            // shared loop variable.
            int x = i;
            songPlates[i].transform.Find("Button").GetComponent<Button>().onClick.AddListener(() => { manager.Jump(x); });
        }

        for (int i = 0; i < 13; i++)
        {
            // 中央(スロット6)が選択中の譜面
            songPlates[i].transform.position = World2Rect(platePos[(i + plateRotate) % 13]);
            // Plate i shows chart selectedChart + i - 6, wrapped. With 20 charts and selectedChart
            // 0, plate 0 shows chart 14.
            UpdatePanel(i, mod(manager.selectedChart + i - 6, manager.charts.Count));
            songPlate_rnd[i].material.color = new Color32(50, 50, 50, 255);
        }
        Highlight(true);

        yield return new WaitForSeconds(0.1f);

        busy = false;
        StartCoroutine(manager.PlayBGM(manager.charts[manager.selectedChart].wavURL));
    }

    public IEnumerator Jump(int num)
    {
        // The centre plate's index is mod(6 - plateRotate, 13); clicking it changes nothing.
        if (num == mod(6 - plateRotate, 13))
        {
            yield break;
        }

        busy = true;

        yield return null;

        Highlight(false);
        // Takes the shorter way round. With the centre at plate 6, plate 8 gives mod(-2, 13) = 11,
        // so it steps next twice; plate 4 gives 2, so it steps back twice.
        bool next = mod(6 - plateRotate - num, 13) > 6;

        while (mod(6 - plateRotate, 13) != num)
        {
            // selectedChart moves before Rotate, because Rotate reads it to choose the chart for
            // the wrapping plate. There is one step per frame.
            manager.selectedChart = mod(manager.selectedChart + (next ? 1 : -1), manager.charts.Count);
            Rotate(next);
            yield return null;
        }
        Highlight(true);

        yield return new WaitForSeconds(0.1f);

        StartCoroutine(manager.PlayBGM(manager.charts[manager.selectedChart].wavURL));
        busy = false;
    }

    // selectedChartはmanager側で進めてある
    public IEnumerator ScrolltoNext(bool next)
    {
        busy = true;

        yield return null;

        Highlight(false);
        Rotate(next);
        Highlight(true);

        // Unlike Jump, busy clears before the 0.1 s pause.
        busy = false;

        yield return new WaitForSeconds(0.1f);

        StartCoroutine(manager.PlayBGM(manager.charts[manager.selectedChart].wavURL));
    }

    // 端のプレートを反対側へ回して、新しく見える譜面を表示
    private void Rotate(bool next)
    {
        if (next)
        {
            // Going next, the plate in slot 0 takes chart selectedChart + 6. Lowering plateRotate
            // then moves it to slot 12, six below the centre. Going back is the mirror: slot 12
            // moves to slot 0 with selectedChart - 6.
            UpdatePanel(mod(0 - plateRotate, 13), mod(manager.selectedChart + 6, manager.charts.Count));
            plateRotate = mod(plateRotate - 1, 13);
        }
        else
        {
            UpdatePanel(mod(12 - plateRotate, 13), mod(manager.selectedChart - 6, manager.charts.Count));
            plateRotate = mod(plateRotate + 1, 13);
        }

        for (int i = 0; i < 13; i++)
        {
            songPlates[i].transform.position = World2Rect(platePos[mod(i + plateRotate, 13)]);
        }
    }

    private void Highlight(bool on)
    {
        int center = mod(6 - plateRotate, 13);
        // The centre plate turns white with black text, while the others are grey (50, 50, 50)
        // with white text.
        songPlate_rnd[center].material.color = on ? Color.white : new Color32(50, 50, 50, 255);
        song_title_txt[center].color = on ? Color.black : Color.white;
        author_txt[center].color = on ? Color.black : Color.white;
    }

    private void UpdatePanel(int panelNum, int chart)
    {
        song_title_txt[panelNum].text = manager.charts[chart].songTitle;
        author_txt[panelNum].text = manager.charts[chart].composer;
    }

    private Vector3 World2Rect(Vector3 v3)
    {
        return new Vector3(v3.x / 52, v3.y / 52 + 1, v3.z / 52);
    }

    private int mod(int a, int m)
    {
        // Always gives 0 to m - 1 for positive m, unlike %, so mod(-1, 13) = 12.
        return ((a % m) + m) % m;
    }
}
