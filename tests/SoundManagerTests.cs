/*
 * Gives SoundManager twenty overlapping plays of a clip about 19 seconds long, which keeps all
 * twenty of its AudioSources busy. A twenty-first play of another clip is then expected to reach
 * no source.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// SoundManager: overlapping clips from the pool of 20; a 21st is dropped.
public class SoundManagerTests : World
{
    [Fact]
    public void TwentyClipsPlayAtOnceAndTheTwentyFirstIsDropped()
    {
        var clip = LoadClip(Path.Combine(Application.dataPath, "Data/Songs/0.mp3"));
        var last = LoadClip(Path.Combine(Application.dataPath, "Data/Songs/1.mp3"));
        Assert.InRange(clip.length, 18.9f, 19.1f);

        var manager = new GameObject("se").AddComponent<SoundManager>();
        for (int i = 0; i < 20; i++) manager.Play(clip);
        manager.Play(last);

        var sources = manager.gameObject.GetComponents<AudioSource>();
        Assert.Equal(20, sources.Count(s => s.isPlaying && s.clip == clip));
        Assert.DoesNotContain(sources, s => s.clip == last);
    }
}
