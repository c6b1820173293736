/*
 * DSN return format; None and UseDefault both alias NotSpecified, zero.
 */
namespace DravaZo.Mime {
    public enum DsnFormatRequested {
        NotSpecified=0,

        Full=1,

        Headers=2,

        None=NotSpecified,

        UseDefault=NotSpecified
    }
}
