// Stand-in for Unity's 2D trigger messages: OnTriggerEnter2D and OnTriggerExit2D after each fixed step.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // After the bodies move, each collider whose object (or its Rigidbody2D's object) has a script with a
    // trigger message is paired with the live colliders it overlaps, where one of the two is a trigger and
    // one has a Rigidbody2D, as Unity pairs them. A new pair sends OnTriggerEnter2D(other), a pair that
    // ends (apart, disabled or destroyed) sends OnTriggerExit2D(other).
    internal static class Triggers2D
    {
        private static readonly HashSet<(Collider2D self, Collider2D other)> touching = new HashSet<(Collider2D, Collider2D)>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Step()
        {
            List<Collider2D> live = Physics2D.Live(ContactFilter2D.noFilter).ToList();
            var now = new HashSet<(Collider2D, Collider2D)>();
            foreach (Collider2D self in live)
            {
                if (!Listens(self)) continue;
                Rigidbody2D body = self.attachedRigidbody;
                Shape2D shape = self.Shape();
                foreach (Collider2D other in live)
                {
                    if (other == self || !(self.isTrigger || other.isTrigger)) continue;
                    Rigidbody2D otherBody = other.attachedRigidbody;
                    if ((body == null && otherBody == null) || (body != null && body == otherBody)) continue;
                    if (Shape2D.Overlaps(shape, other.Shape())) now.Add((self, other));
                }
            }
            foreach ((Collider2D self, Collider2D other) in touching.Where(pair => !now.Contains(pair)).ToList())
                if (self != null) Send(self, "OnTriggerExit2D", other);
            foreach ((Collider2D self, Collider2D other) in now.Where(pair => !touching.Contains(pair)).ToList())
                Send(self, "OnTriggerEnter2D", other);
            touching.Clear();
            touching.UnionWith(now);
        }

        internal static void Reset() => touching.Clear();

        private static bool Listens(Collider2D collider)
        {
            GameObject go = collider.m_GameObject;
            if (Listens(go)) return true;
            Rigidbody2D body = collider.attachedRigidbody;
            return body != null && body.m_GameObject != go && Listens(body.m_GameObject);
        }

        private static bool Listens(GameObject go)
        {
            foreach (Component component in go.m_Components)
                if (component is MonoBehaviour && (Message(component.GetType(), "OnTriggerEnter2D") != null || Message(component.GetType(), "OnTriggerExit2D") != null))
                    return true;
            return false;
        }

        private static IEnumerable<GameObject> Targets(Collider2D collider)
        {
            yield return collider.gameObject;
            Rigidbody2D body = collider.attachedRigidbody;
            if (body != null && body.gameObject != collider.gameObject) yield return body.gameObject;
        }

        private static void Send(Collider2D self, string name, Collider2D other)
        {
            foreach (GameObject target in Targets(self).ToList())
                foreach (MonoBehaviour script in target.GetComponents<MonoBehaviour>())
                {
                    MethodInfo method = Message(script.GetType(), name);
                    if (method == null || script == null) continue;
                    try { method.Invoke(script, BindingFlags.DoNotWrapExceptions, null, new object[] { other }, null); }
                    catch (Exception exception) { Debug.LogUnhandled(exception, script); }
                }
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(name, flags, null, new[] { typeof(Collider2D) }, null);
            return messages[(type, name)] = found;
        }
    }
}
