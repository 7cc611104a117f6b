namespace WindowsInstaller {
    /// <summary>
    /// This class just disposes setting values, has no real value.
    /// </summary>
    internal class DummyConsumer: ValueConsumer<string> {
        public void SetValue(string value) {
        }
    }
}
