namespace WindowsInstaller {
    /// <summary>
    /// This model provides synchronized access for consumer and
    /// provider to a shared resource
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class SyncModel<T> : ValueSource<T>, ValueConsumer<T> {
        public void SetValue(T value) {
            lock(m_sync) {
                m_value = value;
            }
        }
        public T GetValue() {
            lock(m_sync) {
                return m_value;
            }
        }
        private object m_sync = new object();
        private T m_value;
    }
}
