/*
 * Carries a content value of any type with a Received flag.
 */
namespace ZenbeTro.Models
{
    public class StatusMessageArgs<T>
    {
        public T Content { get; set; }
        public bool Received { get; set; }
    }
}
