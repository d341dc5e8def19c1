/*
 * Holds sixteen nullable double values as a plain record with no logic of its own. Each property
 * can be null on its own, so readers must handle null instead of assuming zero.
 */
namespace AllaLix.DailyQA3 {
    class Proton
    {
        public double? cax { get; set; }
        public double? ebr { get; set; }
        public double? etl { get; set; }
        public double? ebl { get; set; }
        /// <summary>
        /// The r, l, t and b groups each hold three numbered values as separate properties, so they
        /// cannot be looped over by index.
        /// </summary>
        public double? r1 { get; set; }
        public double? r2 { get; set; }
        public double? r3 { get; set; }
        public double? l1 { get; set; }
        public double? l2 { get; set; }
        public double? l3 { get; set; }
        public double? t1 { get; set; }
        public double? t2 { get; set; }
        public double? t3 { get; set; }
        public double? b1 { get; set; }
        public double? b2 { get; set; }
        public double? b3 { get; set; }
    }
}
