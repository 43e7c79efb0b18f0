-- Products (intIDISObjectType 13) of the catalogue. Hidden products and products without a price only where the feed shows them.
Select intIDISObject as id, txtExternalID as code, txtName as name, decPrice as price, intAmountInStore as stock
from ISObject
where intIDISObjectType = 13
  and (@ShowHidden = 1 or bitHidden = 0)
  and (@ShowWithNullPrice = 1 or decPrice is not null)
order by intIDISObject
