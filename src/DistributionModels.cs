/*
 * Keeps one distribution model per distribution type and marks one of them as the current
 * Distribution, so switching to a type and back reuses that type's earlier model and its settings.
 * AddOrSet builds a model only when its type has none yet, seeding it from UnivariateParameters,
 * and then selects it; ChangeDistributionType seeds a new type from the current model's mean,
 * standard deviation and relative bounds. The copy constructor builds fresh models from the
 * source's public values instead of sharing instances. toXML writes every stored model under a
 * DistType element tagged with its FileLabel, and fromXML clears the store and rebuilds models by
 * that tag, each then reading its own values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DFN3DModel
{
    public class DistributionModels
    {
        #region Fields
        /// <summary>
        /// Holds at most one model per type because the type is the key; AddOrSet keeps an existing
        /// entry, while fromXML overwrites it.
        /// </summary>
        private Dictionary<UnivariateDistributionType, IUnivariateDistributionModel> _Dist = new Dictionary<UnivariateDistributionType, IUnivariateDistributionModel>();
        #endregion
        #region Constructors
        /// <summary>
        /// Starts with one model of the given type, which also becomes the Distribution; an
        /// unrecognised type leaves Distribution null.
        /// </summary>
        public DistributionModels(UnivariateDistributionType dtype, UnivariateParameters dparams)
        {
            AddOrSet(dtype, dparams);
        }

        public DistributionModels(DistributionModels dm)
        {
            // Each entry is rebuilt through its type's constructor, so later updates on the copy
            // leave dm's models untouched; UNIFORM is rebuilt from Mean and the relative offsets,
            // EXPONENTIAL from Mean, Min and Max, NORMAL and LOGNORMAL also from StdDev.
            foreach (var kv in dm._Dist)
            {
                UnivariateDistributionType type = kv.Key;
                IUnivariateDistributionModel univar = kv.Value;
                switch (type)
                {
                    case UnivariateDistributionType.NONE:
                        _Dist[type] = new NoneDistributionModel(univar.Mean);
                        break;
                    case UnivariateDistributionType.UNIFORM:
                        _Dist[type] = new ContinuousUniformModel(univar.Mean, univar.RelMin, univar.RelMax);
                        break;
                    case UnivariateDistributionType.NORMAL:
                        _Dist[type] = new NormalDistributionModel(univar.Mean, univar.StdDev, univar.Min, univar.Max);
                        break;
                    case UnivariateDistributionType.EXPONENTIAL:
                        _Dist[type] = new ExponentialDistributionModel(univar.Mean, univar.Min, univar.Max);
                        break;
                    case UnivariateDistributionType.LOGNORMAL:
                        _Dist[type] = new LogNormalDistributionModel(univar.Mean, univar.StdDev, univar.Min, univar.Max);
                        break;
                    default:
                        // An unrecognised type returns before Distribution is assigned, so it
                        // stays null.
                        return;
                }
            }
            // Selects the copy whose type matches dm's current choice, so the copy starts on the
            // same distribution.
            Distribution = _Dist[dm.Distribution.Type];
        }
        #endregion
        #region Method

        public IUnivariateDistributionModel Distribution { get; private set; }

        /// <summary>
        /// When t already has a model, p keeps its defaults, and AddOrSet ignores p and reselects
        /// that model. Otherwise the new model inherits the current values: a model with mean 5,
        /// standard deviation 1 and offsets 2 and 3, switched to UNIFORM, yields a uniform on [3,
        /// 8].
        /// </summary>
        public void ChangeDistributionType(UnivariateDistributionType t)
        {
            // With no current model there are no values to carry over, so the call does nothing.
            if (Distribution == null) return;
            var p = new UnivariateParameters();
            if (!_Dist.ContainsKey(t))
                p = new UnivariateParameters(Distribution.Mean, Distribution.StdDev, Distribution.RelMin, Distribution.RelMax);
            AddOrSet(t, p);
        }

        /// <summary>
        /// An existing model of type t is never replaced; p is used only to build a missing one,
        /// and in both cases t becomes the selected Distribution. An unrecognised t leaves the
        /// selection unchanged.
        /// </summary>
        public void AddOrSet(UnivariateDistributionType t, UnivariateParameters p)
        {
            switch (t)
            {
                case UnivariateDistributionType.NONE:
                    if (!_Dist.ContainsKey(t))
                        _Dist[t] = new NoneDistributionModel(p.Mean);
                    break;
                case UnivariateDistributionType.UNIFORM:
                        if (!_Dist.ContainsKey(t))
                        _Dist[t] = new ContinuousUniformModel(p.Mean, p.RelMin, p.RelMax);
                    break;
                case UnivariateDistributionType.NORMAL:
                    if (!_Dist.ContainsKey(t))
                        _Dist[t] = new NormalDistributionModel(p.Mean, Math.Max(0, p.StdDev), p.Min, p.Max);
                    break;
                case UnivariateDistributionType.EXPONENTIAL:
                    if (!_Dist.ContainsKey(t))
                        _Dist[t] = new ExponentialDistributionModel(p.Mean, p.Min, p.Max);
                    break;
                case UnivariateDistributionType.LOGNORMAL:
                    if (!_Dist.ContainsKey(t))
                        _Dist[t] = new LogNormalDistributionModel(Math.Max(p.Mean, 1e-3), Math.Max(0, p.StdDev), p.Min, p.Max);
                    break;
                default:
                    return;
            }
            Distribution = _Dist[t];
        }

        public void fromXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            // The current Distribution's type is the fallback when the key is absent, so
            // Distribution must already be set when this runs.
            var selDistType = xData.Item<UnivariateDistributionType>("SelectedDistributionType", Distribution.Type);
            var n = xData.Item("_DistCount", 0);
            // Models not present in the file are dropped, not merged with the ones already held.
            _Dist.Clear();

            var distTypes = xData.ObjectElement("DistType");
            if (distTypes != null)
            {
                foreach (var de in distTypes.ObjectElements())
                {
                    IUnivariateDistributionModel dm = null;
                    // The constructor arguments only give a starting instance; the model's own
                    // fromXML then reads its values from the element.
                    switch (de.ValueType)
                    {
                        case "None":
                            dm = new NoneDistributionModel(1);
                            break;
                        case "ContinuousUniform":
                            dm = new ContinuousUniformModel(1, 0.1, 0.1);
                            break;
                        case "Normal":
                            dm = new NormalDistributionModel(1, 0.001);
                            break;
                        case "Exponential":
                            dm = new ExponentialDistributionModel(1);
                            break;
                        case "LogNormal":
                            dm = new LogNormalDistributionModel(1, 1);
                            break;
                        default:
                            break;
                    }

                    if (dm != null)
                    {
                        dm.fromXML(de, xDoc);
                        // Keyed by the model's own Type, so if two entries carry the same type the
                        // later one wins.
                        _Dist[dm.Type] = dm;
                    }
                }
            }

            // Falls back to the first stored model when the saved selection was not read back; if
            // nothing was read, Distribution keeps its previous value while the store is empty.
            if(_Dist.ContainsKey(selDistType))
            {
                Distribution = _Dist[selDistType];
            }
            else if (_Dist.Any())
            {
                Distribution = _Dist.First().Value;
            }
        }

        public RFC.XObjectElement toXML(RFC.XObjectElement xData, RFC.XDocumentWithMetadata xDoc)
        {
            xData.Item("SelectedDistributionType", Distribution.Type);
            xData.Item("_DistCount", _Dist.Count);

            var distTypes = new RFC.XObjectElement("DistType", typeof(Dictionary<UnivariateDistributionType, IUnivariateDistributionModel>));
            foreach (var item in _Dist.Values)
            {
                var t = item.GetType();
                var de = new RFC.XObjectElement("Distribution", t);
                // The label written here is the tag fromXML switches on; an empty label is
                // replaced by the runtime type name.
                if (item.FileLabel == "")
                {
                    de.ValueType = item.GetType().ToString();
                }
                else
                {
                    de.ValueType = item.FileLabel;
                }

                // Each model writes its own values into its Distribution element before that
                // element joins DistType.
                distTypes.Add(item.toXML(de, xDoc));
            }
            xData.Add(distTypes);
            return xData;
        }


        #endregion

    }
}
