using System.Collections.Generic;
using UnityEngine;

// シーンをまたいで共有するゲームデータ
public static class GameData
{
    public static Chart chart = new Chart();                                           // 選択中の譜面（songIDが空なら未選択）
    public static List<Chart> charts = new List<Chart>();                              // 全譜面のヘッダー
    public static Dictionary<string, AudioClip> audioClips = new Dictionary<string, AudioClip>();  // 楽曲IDごとの音源
    public static string difficulty = "";

    public static string token = "";
    public static string player_name = "";                                             // 空文字は未ログイン
    public static bool onlineMode = false;

    public static bool debugMode = false;
    public static bool editMode = false;
    public static bool testPlay = false;
    public static bool restricted_ChartEditor = false;
    public static bool playerChartMode = false;
    public static int startMeasure = 0;
    public static float bgmStartTime = 0f;

    // リザルト
    public static int score = 0;
    public static int combo = 0;
    public static int perfectCount = 0;
    public static int greatCount = 0;
    public static int goodCount = 0;
    public static int badCount = 0;
    public static int missCount = 0;
    public static int fastCount = 0;
    public static int lateCount = 0;

    // すべて初期値に戻す（サインアウト）
    public static void Clear()
    {
        chart = new Chart();
        charts = new List<Chart>();
        audioClips = new Dictionary<string, AudioClip>();
        difficulty = "";
        token = "";
        player_name = "";
        onlineMode = false;
        debugMode = false;
        editMode = false;
        testPlay = false;
        restricted_ChartEditor = false;
        playerChartMode = false;
        startMeasure = 0;
        bgmStartTime = 0f;
        score = 0;
        combo = 0;
        perfectCount = 0;
        greatCount = 0;
        goodCount = 0;
        badCount = 0;
        missCount = 0;
        fastCount = 0;
        lateCount = 0;
    }
}
