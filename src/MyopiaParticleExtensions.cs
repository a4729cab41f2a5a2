/*
 * Calls a named parameterless method on the component held in a MyopiaTeleportEffect's private
 * _targetParticles field, using reflection.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BrisaVio
{
    internal static class MyopiaParticleExtensions
    {
        internal static void CallParticle(this MyopiaTeleportEffect effect, string methodName)
        {
            if (effect == null)
            {
                return;
            }
            try
            {
                FieldInfo field = typeof(MyopiaTeleportEffect).GetField("_targetParticles", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                Component target = field == null ? null : field.GetValue(effect) as Component;
                if (target == null)
                {
                    return;
                }
                // Only a parameterless overload matches. A missing field, a null target or a
                // missing method does nothing, and any exception is swallowed.
                MethodInfo method = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(target, null);
                }
            }
            catch
            {
            }
        }
    }
}
