/*
 * Groups one set of measurement and setup values with no behavior: mostly nullable doubles, a few
 * strings, and nested Limits and Proton objects. Nothing here fills or checks them, so any
 * property may be null.
 */
namespace AllaLix.DailyQA3
{
    class TemplateObject
    {
        public double? dose { get; set; }
        public double? symmetry_axial { get; set; }
        public double? symmetry_trans { get; set; }
        public double? flatness { get; set; }
        public double? xenergy { get; set; }
        public double? eenergy { get; set; }
        public double? xsize { get; set; }
        public double? xshift { get; set; }
        public double? ysize { get; set; }
        public double? yshift { get; set; }
        public double? temperature { get; set; }
        public double? pressure { get; set; }
        public string beam_type { get; set; }
        public double? beam_energy { get; set; }
        public string beam_id { get; set; }
        public double? ssd { get; set; }
        public double? doserate { get; set; }
        /// <summary>
        /// fieldsize and date are plain strings, so their format is not checked here, and they need
        /// parsing before any numeric or date comparison.
        /// </summary>
        public string fieldsize { get; set; }
        public string date { get; set; }
        public Limits limits { get; set; }
        public Proton proton { get; set; }
    }
}
