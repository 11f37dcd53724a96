/*
 * Unity component that attaches a character number to its GameObject.
 */
using UnityEngine;

namespace RanUnityClient.World
{
    public sealed class PlayerClickTarget : MonoBehaviour
    {
        public int ChaNum;
    }
}
