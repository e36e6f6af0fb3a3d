using UnityEngine;

/// <summary>
/// Every Play method reuses the one AudioSource on this object, so starting any sound cuts off
/// whatever it was playing, background music included.
/// </summary>
public class AudioManager : MonoBehaviour
{
    // Referência para o AudioClip da música de fundo
    public AudioClip backgroundMusic;
    public AudioClip soundForClap;
    public AudioClip soundForBuu;
    public AudioClip soundForGrip;

    /// <summary>
    /// Plays soundForClap, the laughter clip; the method name and the field name differ.
    /// </summary>
    public void PlaySoundForLaught()
    {
        // Obtenha o AudioSource do jogador
        AudioSource audioSource = GetComponent<AudioSource>();

        // Configure o AudioSource para tocar o som do Laught
        audioSource.clip = soundForClap;

        // Toque o som
        audioSource.Play();
    }

    public void PlaySoundForBad()
    {
        // Obtenha o AudioSource do jogador
        AudioSource audioSource = GetComponent<AudioSource>();

        // Configure o AudioSource para tocar o som da vaia
        audioSource.clip = soundForBuu;

        // Toque o som
        audioSource.Play();
    }

    /// <summary>
    /// Swapping the clip replaces the background music until PlaySoundBackgroud is called again.
    /// </summary>
    public void PlaySoundTake(){
        // Obtenha o AudioSource do objeto
        AudioSource audioSource = GetComponent<AudioSource>();

        // Configure o AudioSource para tocar o som del Clip
        audioSource.clip = soundForGrip;

        // Toque el sonido
        audioSource.Play();
    }

    public void PlaySoundBackgroud() {
        // Obtenha o AudioSource do objeto
        AudioSource audioSource = GetComponent<AudioSource>();

        // Configure o AudioSource para tocar a música de fundo
        audioSource.clip = backgroundMusic;

         // Toque o som
        audioSource.Play();
    }



}
