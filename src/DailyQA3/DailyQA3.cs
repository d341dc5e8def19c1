/*
 * Plain data classes with no behavior: a list of templates or template objects paired with an
 * error code, and a Limits object that groups baseline, action and warning values for the same
 * quality measures.
 */
using System;
using System.Collections.Generic;


namespace AllaLix.DailyQA3
{
    class JsonResponse
    {
        public List<Template> templates { get; set; }

        public String errorCode { get; set; }
    }


    public class Template
    {
        public String energyType { get; set; }
        public double energyValue { get; set; }
        public String templateKey { get; set; }
        public String label { get; set; }
    }


    class PerfomResponse
    {
        public List<TemplateObject> templateObjects { get; set; }
        public String errorCode { get; set; }
    }

    /// <summary>
    /// Groups the three limit sets; each reference starts as null until it is assigned.
    /// </summary>
    class Limits
    {
        public Baseline baseline { get; set; }
        public  Action action { get; set; }
        public Warning warning { get; set; }
    }

    class Baseline
    {
        /// <summary>
        /// Every measure is a nullable double, so an unset limit stays null rather than reading as
        /// 0.
        /// </summary>
        public double? dose { get; set; }

        public double? flatness { get; set; }

        public double? symmetry_axial { get; set; }

        public double? symmetry_trans { get; set; }

        public double? xenergy { get; set; }

        public double? xsize { get; set; }

        public double? xshift { get; set; }

        public double? ysize { get; set; }

        public double? yshift { get; set; }

        public String baselineMode { get; set; }

}


class Action
    {

        public double? dose { get; set; }

        public double? flatness { get; set; }

        public double? symmetry_axial { get; set; }

        public double? symmetry_trans { get; set; }

        public double? xenergy { get; set; }

        /// <summary>
        /// Action and Warning use single fieldsize and fieldshift values, where Baseline keeps
        /// separate x and y size and shift values.
        /// </summary>
        public double? fieldsize { get; set; }

        public double? fieldshift { get; set; }
    }

    class Warning
    {

        public double? dose { get; set; }

        public double? flatness { get; set; }

        public double? symmetry_axial { get; set; }

        public double? symmetry_trans { get; set; }

        public double? xenergy { get; set; }

        public double? fieldsize { get; set; }

        public double? fieldshift { get; set; }
    }
}
