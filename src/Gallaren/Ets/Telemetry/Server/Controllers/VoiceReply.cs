namespace Gallaren.Ets.Telemetry.Server.Controllers
{
    /// <summary>
    /// A <see cref="VoiceEndpoints"/> result: <see cref="Status"/> is the HTTP status code and
    /// <see cref="Body"/> the object to send (an anonymous <c>{ error = "..." }</c> for failures).
    /// </summary>
    public sealed class VoiceReply
    {
        public int Status { get; set; }

        public object Body { get; set; }

        public static VoiceReply Ok(object body)
        {
            return new VoiceReply { Status = 200, Body = body };
        }

        public static VoiceReply Error(int status, string error, object extra = null)
        {
            return new VoiceReply { Status = status, Body = extra ?? new { error } };
        }
    }
}
