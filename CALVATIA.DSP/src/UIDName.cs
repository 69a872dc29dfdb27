/*
 * Numeric keys in steps of ten for DIR, study, series, instance and modality work.
 */
namespace CALVATIA.DSP
{
  public enum UIDName
  {
    DIR = 1200,
    Study = 1210,
    Series = 1220,
    Instance = 1230,
    ModalityWork = 1240
  }
}
