namespace sistemaStock.Models
{
    /// <summary>Resultado de una lectura: el peso, o el motivo por el que no se obtuvo.</summary>
    public sealed class ScaleReadResult
    {
        private ScaleReadResult(ScaleReading? reading, ScaleReadFailure failure)
        {
            Reading = reading;
            Failure = failure;
        }

        public ScaleReading? Reading { get; }
        public ScaleReadFailure Failure { get; }

        public static ScaleReadResult Ok(ScaleReading reading) => new(reading, ScaleReadFailure.None);

        public static ScaleReadResult Fail(ScaleReadFailure failure) => new(null, failure);
    }
}
