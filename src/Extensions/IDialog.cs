namespace ZenbeTro.Extensions
{
    /// <summary>A dialog shown without blocking, answering with a <typeparamref name="T"/>.</summary>
    public interface IDialog<T>
    {
        Task<T> ShowDialogAsync();
    }
}
