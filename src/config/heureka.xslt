<?xml version="1.0" encoding="utf-8"?>
<!-- Shop items feed for comparison sites: one SHOPITEM a product. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8" indent="yes" />
  <xsl:template match="/items">
    <SHOP>
      <xsl:for-each select="item">
        <SHOPITEM>
          <ITEM_ID><xsl:value-of select="code" /></ITEM_ID>
          <PRODUCTNAME><xsl:value-of select="name" /></PRODUCTNAME>
          <PRICE_VAT><xsl:value-of select="price" /></PRICE_VAT>
        </SHOPITEM>
      </xsl:for-each>
    </SHOP>
  </xsl:template>
</xsl:stylesheet>
