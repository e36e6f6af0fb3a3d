/*
 * Holds a CharacterController, an Animator and a float speed setting.
 */
using UnityEngine;


public class PlayerController : MonoBehaviour
{


public CharacterController controller;
    public Animator playerAnimator;
    public float speed;
    

      

   
}
