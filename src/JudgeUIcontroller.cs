using UnityEngine.Networking;
using UnityEngine;

public class JudgeUIcontroller : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // The judgement popup removes itself 0.3 seconds after it appears.
        Destroy(this.gameObject, 0.3f);
    }

    // Update is called once per frame
    void Update()
    {
    }
}
