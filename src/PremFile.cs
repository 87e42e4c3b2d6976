/*
 * Reads an XML project into typed objects, lets callers edit clip points and media paths, and
 * writes the project back. Load works in three passes. First, each top-level element without
 * ObjectRef becomes a stub. Next, each stub is built into the class whose name, minus four leading
 * characters, equals the element name, or into a plain PremObject. Last, the object references
 * that constructors queued as backpatches are resolved against all built objects. Save rebuilds
 * the root, refreshes each object's XML and appends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace ResyncMpeg2Audio
{
    // This class is pretty rough. It makes a lot of assumptions about ordering and which elements will
    // be present. However, it does serve the need of reading and writing a processed Prem file.
    // (I hope that a real Prem file for which those assumptions don't hold won't occur in practice.)
    internal class PremFile
    {
        public const long Second = 254016000000;
        public IList<PremObject> Objects;

        public void Load(string filename)
        {
            // Keyed by object id; Dictionary.Add throws if two elements share an id.
            var orphans = new Dictionary<string, PremStub>();
            var doc = XDocument.Load(filename);
            var backpatches = new List<object>();
            foreach (var xml in doc.Element("PremiereData").Elements())
            {
                // Top-level elements that carry ObjectRef are references, not objects, and are
                // dropped; Save writes its own Project reference.
                if (xml.Attribute("ObjectRef") == null)
                {
                    var stub = new PremStub(xml, backpatches);
                    orphans.Add(stub.ObjectId, stub);
                }
            }

            // Every class deriving from PremObject, PremObject included, becomes a key made of its
            // name after the first four characters, so PremVideoClip maps to VideoClip.
            var typelist = Assembly.GetExecutingAssembly().GetTypes().Where(t => typeof(PremObject).IsAssignableFrom(t));
            var typemap = typelist.ToDictionary(t => t.Name.Substring(4), t => (Func<PremStub, XElement, PremObject>) ((s, x) =>
            {
                // Only classes with a (PremStub, XElement) constructor can be built this way.
                var ctor = t.GetConstructor(new[] { typeof(PremStub), typeof(XElement) });
                return (PremObject) ctor.Invoke(new object[] { s, x });
            }));

            var map = new Dictionary<string, PremObject>();
            foreach (var orphan in orphans.Values)
            {
                // Elements with no matching class still load as a plain PremObject, which keeps
                // its XML, so Save writes it back unchanged.
                if (typemap.ContainsKey(orphan.Name))
                    map[orphan.ObjectId] = typemap[orphan.Name](orphan, orphan.Xml);
                else
                    map[orphan.ObjectId] = new PremObject(orphan);
            }

            // Every object exists by now, so a reference may point to an element that appears
            // later in the file.
            foreach (var backpatch in backpatches)
            {
                var el = (XElement) ((dynamic) backpatch).ObjectRef;
                // The ObjectRef or ObjectURef attribute names the target, matching the ObjectID or
                // ObjectUID that PremStub read.
                var id = (el.Attribute("ObjectRef") ?? el.Attribute("ObjectURef")).Value;
                if (map.ContainsKey(id))
                {
                    var val = map[id];
                    // Assign is bound at run time, so a target whose class does not fit the
                    // backpatch's type argument fails here; the error reports the expected type,
                    // the actual type and the element name.
                    try
                    {
                        ((dynamic) backpatch).Assign((dynamic) val);
                    }
                    catch
                    {
                        throw new Exception(string.Format(
                            "Expected type {0}. Got type {1}. XML name is {2}.",
                            backpatch.GetType().GetGenericArguments().First().Name,
                            val.GetType().Name,
                            val.Xml.Name.ToString()));
                    }
                }
                else
                    throw new Exception("No such object: " + id);
            }

            Objects = map.Values.ToList().AsReadOnly();
        }

        public void Save(string filename)
        {
            // A new root replaces the loaded one, and objects are appended in the order of
            // Objects.
            var root = new XElement("PremiereData", new XAttribute("Version", "3"));
            var doc = new XDocument(root);
            root.Add(new XElement("Project", new XAttribute("ObjectRef", "1")));
            foreach (var o in Objects)
            {
                // Must run before Add: an element that already has a parent, as each loaded
                // element does, is copied on Add, so later edits would miss the saved copy.
                o.UpdateXml();
                root.Add(o.Xml);
            }
            doc.Save(filename);
        }
    }

    /// <summary>
    /// Holds one top-level element and its id before its typed object exists, and lets constructors
    /// queue references into the list shared across Load.
    /// </summary>
    internal sealed class PremStub
    {
        public string ObjectId;
        public XElement Xml;

        private readonly List<object> _backpatches;

        public string Name { get { return Xml.Name.LocalName; } }

        public PremStub(XElement xml, List<object> backpatches)
        {
            ObjectId = (xml.Attribute("ObjectID") ?? xml.Attribute("ObjectUID")).Value;
            Xml = xml;
            _backpatches = backpatches;
        }

        /// <summary>
        /// Defers assign until Load has built every object; objectRef is the child element whose
        /// attribute names the target.
        /// </summary>
        public void Backpatch<T>(Action<T> assign, XElement objectRef) where T : PremObject
        {
            _backpatches.Add(new Backpatch<T> { Assign = assign, ObjectRef = objectRef });
        }
    }

    /// <summary>
    /// A deferred reference; Load reads ObjectRef and calls Assign through dynamic because the type
    /// argument differs from entry to entry.
    /// </summary>
    internal sealed class Backpatch<T> where T : PremObject
    {
        public Action<T> Assign;
        public XElement ObjectRef;
    }

    internal class PremObject
    {
        public string ObjectId;
        public XElement Xml;

        public PremObject(PremStub stub)
        {
            ObjectId = stub.ObjectId;
            Xml = stub.Xml;
        }

        /// <summary>
        /// A missing element or non-integer text gives null, so "abc" gives null and "-42" gives
        /// -42.
        /// </summary>
        protected long? Parse(XElement el)
        {
            if (el == null)
                return null;
            long result;
            if (!long.TryParse(el.Value, out result))
                return null;
            return result;
        }

        /// <summary>
        /// Writes edited fields back into Xml before Save; this base version changes nothing.
        /// </summary>
        public virtual void UpdateXml()
        {
        }
    }

    internal abstract class PremTrackItem : PremObject
    {
        protected PremTrackItem(PremStub stub, XElement xml) : base(stub)
        {
        }
    }

    internal abstract class PremClipTrackItem : PremTrackItem
    {
        public PremSubClip SubClip;

        /// <summary>
        /// Each derived constructor passes down the child element named after its base class, so
        /// here xml is the ClipTrackItem element and the base receives its TrackItem child.
        /// </summary>
        protected PremClipTrackItem(PremStub stub, XElement xml) : base(stub, xml.Element("TrackItem"))
        {
            stub.Backpatch<PremSubClip>(val => SubClip = val, xml.Element("SubClip"));
        }
    }

    internal class PremVideoClipTrackItem : PremClipTrackItem
    {
        public PremVideoMediaSource MediaSource
        {
            // Null when the clip's source is of another class; this throws if read before Load has
            // filled SubClip and Clip.
            get { return SubClip.Clip.Source as PremVideoMediaSource; }
        }

        public PremVideoClipTrackItem(PremStub stub, XElement xml) : base(stub, xml.Element("ClipTrackItem"))
        {
        }
    }

    internal class PremAudioClipTrackItem : PremClipTrackItem
    {
        public PremAudioMediaSource MediaSource
        {
            get { return SubClip.Clip.Source as PremAudioMediaSource; }
        }

        public PremAudioClipTrackItem(PremStub stub, XElement xml) : base(stub, xml.Element("ClipTrackItem"))
        {
        }
    }

    internal class PremSubClip : PremObject
    {
        public PremClip Clip;

        public PremSubClip(PremStub stub, XElement xml) : base(stub)
        {
            stub.Backpatch<PremClip>(val => Clip = val, xml.Element("Clip"));
        }
    }

    internal abstract class PremClip : PremObject
    {
        public PremSource Source;
        public long? InPoint;
        public long? OutPoint;
        public long FrameRate;
        private readonly XElement _xml;

        /// <summary>
        /// xml is already the Clip child, handed down by PremAudioClip or PremVideoClip.
        /// </summary>
        public PremClip(PremStub stub, XElement xml) : base(stub)
        {
            _xml = xml;
            InPoint = Parse(xml.Element("InPoint"));
            OutPoint = Parse(xml.Element("OutPoint"));
            // Unlike the two points, FrameRate is required: a missing element or non-integer text
            // throws.
            FrameRate = long.Parse(xml.Element("FrameRate").Value);
            stub.Backpatch<PremSource>(val => Source = val, xml.Element("Source"));
        }

        public override void UpdateXml()
        {
            // Null points are skipped, so an absent or unparsable value is left as it was.
            if (InPoint != null)
                _xml.Element("InPoint").Value = InPoint.ToString();
            if (OutPoint != null)
                _xml.Element("OutPoint").Value = OutPoint.ToString();
            _xml.Element("FrameRate").Value = FrameRate.ToString();
        }
    }

    internal class PremAudioClip : PremClip
    {
        public PremAudioClip(PremStub stub, XElement xml) : base(stub, xml.Element("Clip"))
        {
        }
    }

    internal class PremVideoClip : PremClip
    {
        public PremVideoClip(PremStub stub, XElement xml) : base(stub, xml.Element("Clip"))
        {
        }
    }

    internal abstract class PremContent : PremObject
    {
        public PremContent(PremStub stub, XElement xml) : base(stub)
        {
        }
    }

    internal abstract class PremSource : PremContent
    {
        public PremSource(PremStub stub, XElement xml) : base(stub, xml.Element("Content"))
        {
        }
    }

    internal abstract class PremMediaSource : PremSource
    {
        public PremMedia Media;

        /// <summary>
        /// Media and the Content child read by PremSource are both looked up inside the MediaSource
        /// element passed in by the video and audio subclasses.
        /// </summary>
        public PremMediaSource(PremStub stub, XElement xml) : base(stub, xml)
        {
            stub.Backpatch<PremMedia>(val => Media = val, xml.Element("Media"));
        }
    }

    internal class PremVideoMediaSource : PremMediaSource
    {
        public PremVideoMediaSource(PremStub stub, XElement xml) : base(stub, xml.Element("MediaSource"))
        {
        }
    }

    internal class PremAudioMediaSource : PremMediaSource
    {
        public PremAudioMediaSource(PremStub stub, XElement xml) : base(stub, xml.Element("MediaSource"))
        {
        }
    }

    internal class PremSequenceSource : PremSource
    {
        public PremSequence Sequence;

        public PremSequenceSource(PremStub stub, XElement xml) : base(stub, xml)
        {
            stub.Backpatch<PremSequence>(val => Sequence = val, xml.Element("Sequence"));
        }
    }

    internal class PremVideoSequenceSource : PremSequenceSource
    {
        public PremVideoSequenceSource(PremStub stub, XElement xml) : base(stub, xml.Element("SequenceSource"))
        {
        }
    }

    internal class PremAudioSequenceSource : PremSequenceSource
    {
        public PremAudioSequenceSource(PremStub stub, XElement xml) : base(stub, xml.Element("SequenceSource"))
        {
        }
    }

    internal class PremMedia : PremObject
    {
        public string FilePath;
        public string ActualMediaFilePath;

        public string RelativePath;
        private readonly XElement _xml;

        public PremMedia(PremStub stub, XElement xml) : base(stub)
        {
            _xml = xml;
            // All three path elements must exist; a missing one throws on Value.
            FilePath = xml.Element("FilePath").Value;
            ActualMediaFilePath = xml.Element("ActualMediaFilePath").Value;
            RelativePath = xml.Element("RelativePath").Value;
        }

        public override void UpdateXml()
        {
            _xml.Element("FilePath").Value = FilePath;
            _xml.Element("ActualMediaFilePath").Value = ActualMediaFilePath;
            _xml.Element("RelativePath").Value = RelativePath;
        }
    }

    internal class PremSequence : PremObject
    {
        public PremSequence(PremStub stub, XElement xml) : base(stub)
        {
        }
    }

    internal class PremLink : PremObject
    {
        public List<PremTrackItem> TrackItems = new List<PremTrackItem>();

        public PremLink(PremStub stub, XElement xml) : base(stub)
        {
            // Expects TrackItemGroup and then TrackItems under the element; each TrackItem child
            // there refers to a track item.
            var items = xml.Element("TrackItemGroup").Element("TrackItems")
                .Elements("TrackItem").ToList();
            for (var i = 0; i < items.Count; i++)
            {
                // A copy of i for the lambda, which would otherwise capture the single loop
                // variable; that variable equals items.Count by the time backpatches run.
                var ii = i;
                // A null placeholder reserves slot ii, so with three items the list is [null,
                // null, null] until Load fills each slot.
                TrackItems.Add(null);
                stub.Backpatch<PremTrackItem>(item => TrackItems[ii] = item, items[ii]);
            }
        }
    }
}
