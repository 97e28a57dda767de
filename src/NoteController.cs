/*
 * Moves a note object on each unpaused frame inside the Go coroutine, which another component must
 * start, and destroys the note when its travel time is up. Without motionProperty it slides along
 * -z. With motionProperty, Start splits sec into equal time slots and Go steers the note through
 * the listed points in order.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class NoteController : MonoBehaviour
{
    public float sec = 1;
    private Vector3 vec;

    public float timepassed;

    public GameDirector gameDirector;

    public Vector3[] motionProperty;
    public int type;

    bool optionMove = false;
    float[] timePoint;

    // Start is called before the first frame update
    void Start()
    {
        Vector3 pos = transform.position;


        vec = new Vector3(0, 0, -1).normalized;



        if (motionProperty != null)
        {
            optionMove = true;
            timePoint = new float[motionProperty.Length];
            for (int i = 0; i < motionProperty.Length; i++)
            {
                //motionで決めた位置を通る時間を分数で
                timePoint[i] = sec * (i + 1) / motionProperty.Length;

            }
            // The speed below is vec divided by sec/n, so each segment, this first one from the
            // start position included, is covered in one slot.
            vec = motionProperty[0] - transform.position;
        }

    }

    public IEnumerator Go()
    {
        bool autoPlay = gameDirector.autoPlay;

        int tp = 0; //通る座標のインデックス

        while (true)
        {
            if (gameDirector.pause == false)
            {
                if (optionMove)
                {
                    // On reaching a slot time the note snaps to the current point, removing
                    // frame-step drift, and aims at the next one; tp stops at the last index.
                    if (timepassed >= timePoint[tp] & tp < motionProperty.Length - 1)
                    {
                        gameObject.transform.position = motionProperty[tp];
                        vec = motionProperty[tp + 1] - motionProperty[tp];

                        tp++;
                    }

                    transform.Translate(vec * Time.deltaTime / (sec / motionProperty.Length));
                }

                else
                {
                    // With sec 1 this moves 100 units per second.
                    transform.Translate(vec * Time.deltaTime * 100 / sec);
                }


                timepassed += Time.deltaTime;
                

                // Auto play removes a note exactly at sec, while manual play allows 0.2 s more;
                // type 2 notes are never removed here.
                if (timepassed >= sec & autoPlay == true && type != 2)
                {
                    Destroy(this.gameObject);
                }
                    else if (timepassed >= sec + 0.2f & type != 2)
                {
                    Destroy(this.gameObject);
                }
            }

            yield return null;
        }
    }
}
