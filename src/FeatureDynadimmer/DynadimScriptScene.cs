namespace FeatureDynadimmer
{
    /// <summary>
    /// One scene of a dimming schedule: from a time of day on, the driver fades to a dim level.
    /// </summary>
    public class DynadimScriptScene
    {
        public DynadimScriptScene(int fade, int dimLevel, int hour, int minute, int sceneNumber)
        {
            this.Fade = fade;
            this.DimLevel = dimLevel;
            this.Hour = hour;
            this.Minute = minute;
            this.SceneNumber = sceneNumber;
        }

        public int Fade { get; }

        public int DimLevel { get; }

        public int Hour { get; }

        public int Minute { get; }

        public int SceneNumber { get; }
    }
}
