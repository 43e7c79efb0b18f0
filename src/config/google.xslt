<?xml version="1.0" encoding="utf-8"?>
<!-- Product feed: RSS 2.0 with the g: namespace, one item a product. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:g="http://base.google.com/ns/1.0">
  <xsl:output method="xml" encoding="utf-8" indent="yes" />
  <xsl:param name="CurrencyCode" />
  <xsl:template match="/items">
    <rss version="2.0">
      <channel>
        <title>Products</title>
        <xsl:for-each select="item">
          <item>
            <g:id><xsl:value-of select="code" /></g:id>
            <title><xsl:value-of select="name" /></title>
            <g:price><xsl:value-of select="concat(price, ' ', $CurrencyCode)" /></g:price>
            <g:availability>
              <xsl:choose>
                <xsl:when test="stock &gt; 0">in stock</xsl:when>
                <xsl:otherwise>out of stock</xsl:otherwise>
              </xsl:choose>
            </g:availability>
          </item>
        </xsl:for-each>
      </channel>
    </rss>
  </xsl:template>
</xsl:stylesheet>
