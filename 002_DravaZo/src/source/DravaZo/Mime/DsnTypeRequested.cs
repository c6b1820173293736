/*
 * DSN notify conditions use distinct bits, so values can be OR-combined.
 */
namespace DravaZo.Mime {
    public enum DsnTypeRequested {
        NotSpecified=0,

        Success=1,

        Failure=2,

        Delay=4,

        Never=8,

        None=NotSpecified
    }
}
