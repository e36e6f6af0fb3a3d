/*
 * Drives the game's scripts through EngineHost, which steps frames and keeps the list of scene
 * objects. The tests cover menu scene loading, the camera zoom before the first level, order
 * generation with its emoji, the static score, the single BoxCounter, audio clip switching, timed
 * image changes, and spawning and removing jokes. Frames(n) advances n frames of 0.1 s, so the
 * timings below read as frame counts: an interval of 0.5 s is five frames and a 1 s zoom is ten.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Garberia.Tests
{
    public class GameTests
    {
        static void Frames(int count) { for (var i = 0; i < count; i++) EngineHost.Frame(0.1f); }

        [Fact]
        public void MenuButtonsLoadTheirScenes()
        {
            // Each button method loads one named scene, which is read back as the active scene.
            var menu = new GameObject("Camera").AddComponent<MenuButtons>();
            menu.GoToCredits();
            Assert.Equal("Credits", SceneManager.GetActiveScene().name);
            menu.PlayGame();
            Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
            menu.GoToMenu();
            Assert.Equal("start_scene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void StartGameZoomsThenLoadsTheFirstLevel()
        {
            var menu = new GameObject("Camera").AddComponent<MenuButtons>();
            // The camera sits on the menu's own object, and a zoomDuration of 1 s is ten frames.
            menu.mainCamera = menu.gameObject.AddComponent<Camera>();
            menu.zoomDuration = 1f;
            // Loading the menu first makes start_scene active, so the later check can show that
            // the level has not loaded yet.
            menu.GoToMenu();

            menu.OnClickStartGame();
            Frames(5);
            // After five frames (0.5 s), the field of view has moved part of the way toward 30 and
            // the scene has not changed.
            Assert.InRange(menu.mainCamera.fieldOfView, 30.5f, 59f);
            Assert.Equal("start_scene", SceneManager.GetActiveScene().name);

            // Six more frames make 1.1 s, past the duration. The field of view is 30 to three
            // decimals and SampleScene is loaded.
            Frames(6);
            Assert.Equal(30f, menu.mainCamera.fieldOfView, 3);
            Assert.Equal("SampleScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void GenerateOrderShowsTheEmojiOfTheNameItKeeps()
        {
            // The prefab's child pairs an EmojiSetter with the TextMeshProUGUI it writes to.
            var prefab = new GameObject("Box");
            prefab.AddComponent<OrderActions>();
            var child = new GameObject("Emoji");
            child.transform.SetParent(prefab.transform);
            child.AddComponent<EmojiSetter>().emojiText = child.AddComponent<TextMeshProUGUI>();
            var orders = new GameObject("Orders").AddComponent<OrderManager>();
            orders.boxPrefab = prefab;
            orders.boxContainer = new GameObject("Container").transform;

            // GenerateOrder clones the prefab into the container and gives the clone an order
            // name. The clone's emoji text must be the emoji for that name.
            orders.GenerateOrder();

            // Last picks the newest clone named Box(Clone).
            var box = EngineHost.SceneObjects.Last(go => go.name == "Box(Clone)");
            var name = box.GetComponent<OrderActions>().orderName;
            Assert.NotNull(name);
            Assert.Equal(EmojiDictionary.GetEmojiByName(name), box.GetComponentInChildren<TextMeshProUGUI>().text);
            // The prefab's own child is untouched, because only the clone's text is set.
            Assert.Null(child.GetComponent<TextMeshProUGUI>().text);
        }

        [Fact]
        public void ScoreIsSetReadAndReset()
        {
            OrderManager.SetScore(7);
            Assert.Equal(7, OrderManager.GetScore());
            OrderManager.ResetScore();
            Assert.Equal(0, OrderManager.GetScore());
        }

        [Fact]
        public void EmojisAreLookedUpAndCombined()
        {
            // An unknown name gives "❓".
            Assert.Equal("🚽", EmojiDictionary.GetEmojiByName("Toilet"));
            Assert.Equal("❓", EmojiDictionary.GetEmojiByName("Nope"));
            // There is one emoji per name, in order. The empty name does not fall back to "❓", and
            // no names at all give an empty string.
            Assert.Equal("😉🤡", EmojiDictionary.GetEmojiCombination("Wink", ""));
            Assert.Equal("", EmojiDictionary.GetEmojiCombination());
            var (emoji, name) = EmojiDictionary.GetRandomEmojiAndName();
            // The random pair agrees with the lookup by name.
            Assert.Equal(EmojiDictionary.GetEmojiByName(name), emoji);
        }

        [Fact]
        public void BoxCounterCountsInTheFirstInstanceOnly()
        {
            var first = new GameObject("Counter").AddComponent<BoxCounter>();
            first.IncrementCounter();
            // The second BoxCounter removes its own game object, leaving Instance and its count of
            // 1 with the first.
            var second = new GameObject("Counter2").AddComponent<BoxCounter>();

            Assert.Same(first, BoxCounter.Instance);
            Assert.Equal(1, BoxCounter.Instance.BoxesDestroyed);
            // The destroyed object compares equal to null and is gone from SceneObjects.
            Assert.True(second.gameObject == null);
            Assert.DoesNotContain(second.gameObject, EngineHost.SceneObjects);
        }

        [Fact]
        public void AudioManagerPlaysEachClip()
        {
            var go = new GameObject("Audio");
            var source = go.AddComponent<AudioSource>();
            // AudioManager plays through the AudioSource on the same object, and each method swaps
            // that source's clip.
            var audio = go.AddComponent<AudioManager>();
            audio.backgroundMusic = new AudioClip();
            audio.soundForClap = new AudioClip();
            audio.soundForBuu = new AudioClip();
            audio.soundForGrip = new AudioClip();

            audio.PlaySoundBackgroud();
            Assert.Same(audio.backgroundMusic, source.clip);
            Assert.True(source.isPlaying);
            audio.PlaySoundForLaught();
            Assert.Same(audio.soundForClap, source.clip);
            audio.PlaySoundForBad();
            Assert.Same(audio.soundForBuu, source.clip);
            audio.PlaySoundTake();
            Assert.Same(audio.soundForGrip, source.clip);
        }

        [Fact]
        public void JokeImagesChangeEveryInterval()
        {
            // Both controllers get one image and a 0.5 s interval.
            var joke = new GameObject("Joke").AddComponent<joke_controller>();
            joke.cubeMaterial = new Material();
            joke.textures = new[] { new Texture() };
            joke.imageChangeTime = 0.5f;
            var desk = new GameObject("Desk").AddComponent<desk_controller>();
            desk.prefabJoke = new GameObject("Prefab");
            desk.mainJoke = new GameObject("Main");
            var renderer = desk.mainJoke.AddComponent<SpriteRenderer>();
            desk.sprites = new[] { new Sprite() };
            desk.imageChangeTime = 0.5f;

            // The first frame sets both images at once.
            Frames(1);
            Assert.Same(joke.textures[0], joke.cubeMaterial.mainTexture);
            Assert.Same(desk.sprites[0], renderer.sprite);

            // The images are cleared so the next assignment can be seen.
            joke.cubeMaterial.mainTexture = null;
            renderer.sprite = null;
            // Four frames (0.4 s) leave the image unset. The fifth frame, 0.5 s after the first
            // change, sets both images again.
            Frames(4);
            Assert.Null(joke.cubeMaterial.mainTexture);
            Frames(1);
            Assert.Same(joke.textures[0], joke.cubeMaterial.mainTexture);
            Assert.Same(desk.sprites[0], renderer.sprite);
        }

        [Fact]
        public void DeskSpawnsAJokeAndDestroysItAfterTheInterval()
        {
            var prefab = new GameObject("Spawned");
            prefab.AddComponent<PickUpJoke>();
            var desk = new GameObject("Desk").AddComponent<desk_controller>();
            desk.prefabJoke = prefab;
            desk.mainJoke = new GameObject("Main");
            desk.mainJoke.AddComponent<SpriteRenderer>();
            desk.sprites = new[] { new Sprite() };
            desk.imageChangeTime = 0.5f;

            // The first frame spawns one clone of the prefab, turned 90 degrees about z.
            Frames(1);
            var spawned = EngineHost.SceneObjects.Single(go => go.name == "Spawned(Clone)");
            Assert.Equal(90f, spawned.transform.rotation.eulerAngles.z);
            Assert.NotNull(spawned.GetComponent<PickUpJoke>());
            // After four more frames the clone still exists. The fifth frame, 0.5 s after
            // spawning, destroys it while the prefab stays.
            Frames(4);
            Assert.True(spawned != null);
            Frames(1);
            Assert.True(spawned == null);
            Assert.True(prefab != null);
        }

        [Fact]
        public void DeliveredJokeIsDestroyed()
        {
            var joke = new GameObject("Delivered").AddComponent<PickUpJoke>();
            // Delivering destroys the joke's game object.
            joke.deliverJoke();
            Assert.True(joke.gameObject == null);
        }
    }
}
