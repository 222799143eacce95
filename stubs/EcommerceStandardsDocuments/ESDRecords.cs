// Stand-in for the EcommerceStandardsDocuments library (no registry serves it): only the records
// and fields that the connector uses.
using System.Collections.Generic;

namespace EcommerceStandardsDocuments
{
    /// <summary>
    /// A category. Each constant is the name of its field and of its column in the category table.
    /// </summary>
    public class ESDRecordCategory
    {
        public const string CATEGORY_ID = "categoryID";
        public const string KEY_CATEGORY_ID = "keyCategoryID";
        public const string CATEGORY_CODE = "categoryCode";
        public const string KEY_CATEGORY_PARENT_ID = "keyCategoryParentID";
        public const string NAME = "name";
        public const string DESCRIPTION_1 = "description1";
        public const string DESCRIPTION_2 = "description2";
        public const string DESCRIPTION_3 = "description3";
        public const string DESCRIPTION_4 = "description4";
        public const string META_TITLE = "metaTitle";
        public const string META_KEYWORDS = "metaKeywords";
        public const string META_DESCRIPTION = "metaDescription";
        public const string IS_ACTIVE = "isActive";
        public const string IS_UPDATED = "isUpdated";
        public const string CREATED_DATETIME = "createdDateTime";
        public const string LAST_MODIFIED_DATETIME = "lastModifiedDateTime";
        public const string ITEM_ORDERING = "ordering";

        public string keyCategoryID;
        public string categoryCode;
        public string keyCategoryParentID;
        public string name;
        public string description1;
        public string description2;
        public string description3;
        public string description4;
        public string metaTitle;
        public string metaKeywords;
        public string metaDescription;
        public int ordering;
        public string[] keyProductIDs;
    }

    public class ESDRecordMaker
    {
        public string keyMakerID;
        public string makerCode;
        public string name;
        public string orgName;
        public string makerSearchCode;
    }

    public class ESDRecordMakerModel
    {
        public string keyMakerID;
        public string keyMakerModelID;
        public string modelCode;
        public string modelSubCode;
        public string name;
        public string modelSearchCode;
        public string groupClass;
        public long releasedDate;
        public long createdDate;
        public List<ESDRecordAttributeValue> attributes;
    }

    public class ESDRecordMakerModelMapping
    {
        public string keyMakerModelID;
        public string keyProductID;
        public decimal quantity;
    }

    public class ESDRecordAttribute
    {
        public const string DATA_TYPE_NUMBER = "NUMBER";

        public string internalID;
        public string keyAttributeID;
        public string name;
        public string dataType;
    }

    public class ESDRecordAttributeProfile
    {
        public string keyAttributeProfileID;
        public ESDRecordAttribute[] attributes;
    }

    public class ESDRecordAttributeValue
    {
        public string keyAttributeProfileID;
        public string keyAttributeID;
        public string stringValue;
        public decimal numberValue;
    }
}
