/*
 * Passes each value to every added consumer in order, ignoring null additions; an exception from
 * one consumer stops the later ones and reaches the caller.
 */
using System.Collections.Generic;

namespace WindowsInstaller {
    internal class ComplexValueConsumer<T>: ValueConsumer<T> {
        public void Add(ValueConsumer<T> delegatedConsumer) {
            if(delegatedConsumer == null) {
                return;
            }
            m_consumers.Add(delegatedConsumer);
        }
        public void SetValue(T value) {
            foreach(ValueConsumer<T> consumer in m_consumers) {
                consumer.SetValue(value);
            }
        }
        private List<ValueConsumer<T>> m_consumers = new List<ValueConsumer<T>>();
    }
}
