/*
 * Holds the state that outlives a scene load in static fields. The static constructor calls Clear,
 * so every field has its reset value before first use. Clear assigns new collections instead of
 * emptying the old ones. Any list or dictionary a caller still holds keeps its old contents.
 */
using System.Collections.Generic;
using UnityEngine;

// シーンをまたいで共有するゲームデータ
public static class GameData
{
    static GameData()
    {
        Clear();
    }

    public static Chart chart;  // 選択中の譜面（songIDが空なら未選択）
    public static List<Chart> charts;  // 全譜面のヘッダー
    public static Dictionary<string, AudioClip> audioClips;  // 楽曲IDごとの音源
    /// <summary>
    /// Empty after Clear until a difficulty is chosen.
    /// </summary>
    public static string difficulty;

    public static string token;
    public static string player_name;  // 空文字は未ログイン
    public static bool onlineMode;

    public static bool debugMode;
    public static bool editMode;
    public static bool testPlay;
    public static bool restricted_ChartEditor;
    public static bool playerChartMode;
    public static int startMeasure;
    public static float bgmStartTime;

    // リザルト
    public static int score;
    /// <summary>
    /// The result counters are zeroed only by Clear, never here elsewhere.
    /// </summary>
    public static int combo;
    public static int perfectCount;
    public static int greatCount;
    public static int goodCount;
    public static int badCount;
    public static int missCount;
    public static int fastCount;
    public static int lateCount;

    // すべて初期値に戻す（起動時とサインアウト）
    public static void Clear()
    {
        // A new Chart object, so an old chart held elsewhere is left untouched.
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
