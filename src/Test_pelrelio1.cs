/*
 * Calls SaveDataManager once at scene start: loads all player names, loads the save for an empty
 * name, logs score and result for songs "0" and "1" on NORMAL, and saves again under the empty
 * name.
 */
using UnityEngine;

public class Test_pelrelio1 : MonoBehaviour
{
    void Start()
    {
        SaveDataManager.LoadPlayers();//全てのプレイヤー名をSaveDataManager.playersに読み込む
        SaveDataManager.Load("");//空文字は未ログイン扱い
        Debug.Log(SaveDataManager.GetScore("0", "NORMAL"));//float
        Debug.Log(SaveDataManager.GetResult("0", "NORMAL"));//perfect great good bad missのいずれか  値が無ければ空文字

        Debug.Log(SaveDataManager.GetScore("1", "NORMAL"));//defaultだとすべて0
        Debug.Log(SaveDataManager.GetResult("1", "NORMAL"));//defaultだとすべて空文字
        
        SaveDataManager.Save("");
    }


    void Update()
    {
        
    }
}
