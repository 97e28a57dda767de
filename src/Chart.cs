/*
 * Chart holds one song's metadata as read from a .chart file header, plus file paths derived from
 * it. SoundManager adds a pool of 20 AudioSources to its GameObject in Awake and plays each
 * requested clip on the first source that is not playing, so Awake must run before Play.
 */
using UnityEngine;
using UnityEngine.Networking;

public class Chart
{
    public string songID { get; set; } = "";
    public string songTitle{ get; set; } = "";
    public string composer { get; set; } = "";
    public string chartEditor{ get; set; } = "";
    public string illustrator{ get; set; } = "";
    public bool locked{ get; set; }
    public string jacketPath{ get; set; } = "";
    public string wav{ get; set; } = "";
    public float bpm { get; set; }//bpm
    public float offset{ get; set; }//オフセット
    public string added_date { get; set; } = "";//譜面が追加された日
    public int plays{ get; set; }//遊ばれた回数
    /// <summary>
    /// Indexes 0, 1 and 2 follow the EASY, NORMAL, HARD order used on the selection screen; a 0
    /// marks a difficulty the song lacks.
    /// </summary>
    public int[] level { get; set; } = new int[3];//難易度
    public string chartURL { get; set; } = "";
    public string wavURL{ get; set; } = "";
    public string chartFile { get; set; } = "";
    public int beat { get; set; }//1小節の拍数
    public float songVol{ get; set; } = 1.0f;//曲固有の音量
    public float demoStart{ get; set; }//曲のサビ開始
}

public class SoundManager:MonoBehaviour
{
    AudioSource[] audioSourceList = new AudioSource[20];
    private void Awake()
    {
        for (int i = 0; i < audioSourceList.Length; i++)
        {
            audioSourceList[i] = gameObject.AddComponent<AudioSource>();
        }
    }

    private AudioSource GetUnusedAudioSource()
    {
        for (int i = 0; i < audioSourceList.Length; i++)
        {
            if (!audioSourceList[i].isPlaying) return audioSourceList[i];
        }

        return null;
    }

    public void Play(AudioClip clip)
    {
        AudioSource unusedAudio = GetUnusedAudioSource();
        // When all 20 sources are busy, the clip is dropped rather than cutting one off.
        if (unusedAudio == null) return;

        unusedAudio.clip = clip;
        unusedAudio.Play();
    }
}
