-- Schema of the template database (app-partsdb_template.db3) that the service copies to app.db3
-- on its first start.
CREATE TABLE settings (
    Version TEXT NOT NULL,
    WebServicePort INTEGER NOT NULL,
    WebServiceURL TEXT NOT NULL,
    WebServiceUser TEXT NOT NULL,
    WebServicePass TEXT NOT NULL,
    RequireAuthentication TEXT NOT NULL,
    WebServiceLogDateFormat TEXT NOT NULL,
    WebServicePartsDBURL TEXT NOT NULL,
    WebServicePartsDBBrandID TEXT NOT NULL,
    WebServicePartsDBUser TEXT NOT NULL,
    WebServicePartsDBPW TEXT NOT NULL,
    WebServicePartsDBURLGetMakers TEXT NOT NULL,
    WebServicePartsDBURLGetMakerModels TEXT NOT NULL,
    WebServicePartsDBURLGetMakerModelProducts TEXT NOT NULL,
    WebServicePartsDBURLGetCategories TEXT NOT NULL,
    WebServicePartsDBURLGetCategoryProducts TEXT NOT NULL,
    WebServicePartsDBModelNameJSONPath TEXT NOT NULL,
    WebServicePartsDBModelCodeJSONPath TEXT NOT NULL,
    WebServicePartsDBModelSearchCodeJSONPath TEXT NOT NULL,
    WebServicePartsDBModelGroupClassJSONPath TEXT NOT NULL
);

INSERT INTO settings VALUES ('1.0.0.5', 8081, 'http://localhost', '', '', 'N', 'dd/MM/yyyy hh:mm:ss',
    'https://api.partsdb.com.au/v1.1/', '', '', '', '', '', '', '', '', '', '', '', '');

CREATE TABLE attribute (
    AttributeID INTEGER PRIMARY KEY,
    KeyAttributeID TEXT NOT NULL,
    KeyAttributeProfileID TEXT NOT NULL,
    Name TEXT NOT NULL,
    DataType TEXT NOT NULL,
    IsActive TEXT NOT NULL DEFAULT 'Y'
);

INSERT INTO attribute (KeyAttributeID, KeyAttributeProfileID, Name, DataType) VALUES ('Country', 'MakeModel', 'Country', 'STRING');

CREATE TABLE category (
    CategoryID INTEGER PRIMARY KEY,
    keyCategoryID TEXT,
    categoryCode TEXT,
    keyCategoryParentID TEXT,
    name TEXT,
    description1 TEXT,
    description2 TEXT,
    description3 TEXT,
    description4 TEXT,
    metaTitle TEXT,
    metaKeywords TEXT,
    metaDescription TEXT,
    ordering INTEGER,
    isActive TEXT,
    isUpdated TEXT,
    createdDateTime INTEGER,
    lastModifiedDateTime INTEGER
);

CREATE TABLE category_product (
    CategoryProductID INTEGER PRIMARY KEY,
    keyCategoryID TEXT,
    keyProductID TEXT,
    isActive TEXT,
    isUpdated TEXT,
    createdDateTime INTEGER,
    lastModifiedDateTime INTEGER
);

CREATE TABLE maker_model (
    MakerModelID INTEGER PRIMARY KEY,
    KeyMakerModelID TEXT,
    keyMakerID TEXT,
    modelCode TEXT,
    modelSubCode TEXT,
    name TEXT,
    modelSearchCode TEXT,
    groupClass TEXT,
    releasedDate INTEGER,
    createdDate INTEGER,
    IsActive TEXT,
    IsUpdated TEXT,
    CreatedDateTime INTEGER,
    LastModifiedDateTime INTEGER
);

CREATE TABLE model_attribute_value (
    ModelAttributeValueID INTEGER PRIMARY KEY,
    KeyMakerModelID TEXT,
    KeyAttributeID TEXT,
    StringValue TEXT,
    NumberValue NUMERIC,
    IsActive TEXT,
    IsUpdated TEXT,
    CreatedDateTime INTEGER,
    LastModifiedDateTime INTEGER
);
