using System.Media;
using UnityEngine;

public class SeHandler : MonoBehaviour
{
    private SoundPlayer dong;
    private SoundPlayer ka;
    // Start is called before the first frame update
    void Start()
    {
        dong = new SoundPlayer(Application.dataPath + "/dong.wav");
        ka = new SoundPlayer(Application.dataPath + "/ka.wav");
    }

    // Update is called once per frame
    void Update()
    {
        // F and J share one sound and D and K the other. Both checks run, so two sounds can start
        // in one frame.
        if(Input.GetKeyDown(KeyCode.F) || Input.GetKeyDown(KeyCode.J))
        {
            dong.Play();
        }
        if(Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.K))
        {
            ka.Play();
        }
    }
}
