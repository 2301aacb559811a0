/*
 * Declares marker attributes for licensed features, each allowed on constructors and methods.
 * Every concrete class under Features hands its Name constant to the abstract
 * LicensedFeatureAttribute, which keeps it in FeatureName, so code reading the attribute gets the
 * feature's display name; LicenseAttribute hands over an empty string instead.
 */
using System;
using System.Reflection;

namespace MsiAppInstaller
{
    /// <summary>
    /// Types used in Tools for Bim 2015.
    /// </summary>
    internal static class ZalbeTro_2015
    {
        /// <summary>
        /// Marks a member as licensed without naming a feature: FeatureName starts as the empty
        /// string.
        /// </summary>
        [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
        public sealed class LicenseAttribute : Features.LicensedFeatureAttribute
        {
            /// <summary>
            /// Passes an empty name rather than null, so FeatureName is not null here unless a
            /// named argument sets it.
            /// </summary>
            public LicenseAttribute() : base(string.Empty)
            {
            }
        }

        /// <summary>
        /// Holds one attribute class per feature; since AllowMultiple is left at its default of
        /// false, a member may carry several different feature attributes but each one at most
        /// once.
        /// </summary>
        public static class Features
        {
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class RasManager : LicensedFeatureAttribute
            {
                /// <summary>
                /// Being const, the name can be compared with FeatureName or used in other
                /// attribute arguments without creating the attribute.
                /// </summary>
                public const string Name = "RAS Manager";
                public RasManager() : base(Name)
                {
                }
            }   
            [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
            public sealed class SortCope : LicensedFeatureAttribute
            {
                /// <summary>
                /// The stored name keeps the ampersand and spaces exactly as written here, so any
                /// match against FeatureName must use this same text.
                /// </summary>
                public const string Name = "Sort & Cope";
                public SortCope() : base( Name )
                {

                }
            }
            [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
            public sealed class SmartWindow : LicensedFeatureAttribute
            {
                public const string Name = "Smart Window";
                public SmartWindow( ) : base( Name )
                {

                }
            }
            [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
            public sealed class SmartWalls : LicensedFeatureAttribute
            {
                public const string Name = "Smart Walls";
                public SmartWalls( ) : base( Name )
                {

                }
            }
            [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
            public sealed class Excel2r : LicensedFeatureAttribute
            {
                /// <summary>
                /// The class name and its stored feature name differ in letter case; the Name
                /// constant is the value that ends up in FeatureName.
                /// </summary>
                public const string Name = "Excel2R";
                public Excel2r( ) : base( Name )
                {

                }
            }
            [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
            public sealed class SmartRevit : LicensedFeatureAttribute
            {
                public const string Name = "Smart Revit";
                public SmartRevit( ) : base( Name )
                {

                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class SmartSelect : LicensedFeatureAttribute
            {
                public const string Name = "Smart Select";
                public SmartSelect() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class SmartDimensions : LicensedFeatureAttribute
            {
                public const string Name = "Smart Dimensions";
                public SmartDimensions() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class SmartFloors : LicensedFeatureAttribute
            {
                public const string Name = "Smart Floors";
                public SmartFloors() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class InsertElements : LicensedFeatureAttribute
            {
                public const string Name = "Insert Elements";
                public InsertElements() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class SmartSheets : LicensedFeatureAttribute
            {
                public const string Name = "Smart Sheets";
                public SmartSheets() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class DynamicLegend : LicensedFeatureAttribute
            {
                public const string Name = "Dynamic Legend";
                public DynamicLegend() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class SmartBrowser : LicensedFeatureAttribute
            {
                public const string Name = "Smart Browser";
                public SmartBrowser() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class BimTree : LicensedFeatureAttribute
            {
                public const string Name = "BIM Tree";
                public BimTree() : base(Name)
                {
                }
            }
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public sealed class SortMark : LicensedFeatureAttribute
            {
                public const string Name = "Sort Mark";
                /// <summary>
                /// Like every sibling, this class is sealed, so each feature has exactly one
                /// attribute type to look for.
                /// </summary>
                public SortMark() : base(Name)
                {
                }
            }

            /// <summary>
            /// Abstract so it is only applied through a feature subclass; each subclass repeats
            /// AttributeUsage with the same targets.
            /// </summary>
            [Obfuscation]
            [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
            public abstract class LicensedFeatureAttribute : Attribute
            {
                /// <summary>
                /// Protected, so only subclasses supply the name; the value is stored as given,
                /// with no check for null or empty.
                /// </summary>
                protected LicensedFeatureAttribute(string featureName)
                {
                  this.FeatureName = featureName;
                }

                /// <summary>
                /// The public setter lets a usage override the name with a named argument, such as
                /// FeatureName = "...", after the constructor has set it.
                /// </summary>
                [Obfuscation]
                public string FeatureName { get; set; }
            }
        }




    }
}
